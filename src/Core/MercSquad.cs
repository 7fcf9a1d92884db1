/*
 * One hired squad's record. MercService.Step reads Until and treats -1 in FarSince and
 * OfflineSince as a stopped timer.
 */
namespace Renegades.Core
{
    public sealed class MercSquad
    {
        public string Id = "";
        public string HirerName = "";
        public long Hirer;
        public int Kind;
        public int Tier;
        public double Until;
        public double FarSince = -1;
        public double OfflineSince = -1;

        public string Label { get { return MercRules.Label(Id); } }
    }
}
