/*
 * Holds the options for starting a tower: an optional X/Z point, find and wall flags, and a radius
 * with declared bounds.
 */
namespace Renegades.Core
{
    public sealed class TowerStartRequest
    {
        public const float DefaultRadius = 2000f;
        public const float MinRadius = 200f;
        public const float MaxRadius = 10000f;

        public bool HasPoint;
        public float X, Z;
        public bool Find;
        public bool Wall = true;
        public float Radius = DefaultRadius;
    }
}
