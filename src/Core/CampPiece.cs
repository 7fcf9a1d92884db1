/*
 * Holds one camp element: kind, ground position, yaw, lift and prefab name.
 */
namespace Renegades.Core
{
    public sealed class CampPiece
    {
        public CampPieceKind Kind;
        public float X;
        public float Z;
        public float Yaw;
        public float Lift;
        public string Prefab = "";
    }
}
