/*
 * Saves and loads the records of resident beds as text: a header line, then one tab-separated line
 * per bed. Each line holds the bed, creator, accepted and spawned flags, the respawn time and X
 * and Z. Serialize and Parse share this column order, so changing one means changing the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core
{
    public sealed class ResidentRecord
    {
        public string Bed = "";
        public long Creator;
        public bool Accepted;
        public bool Spawned;
        public double RespawnAt;
        public float X;
        public float Z;
    }

    public sealed class ResidentState
    {
        public const string Header = "# elralix.Renegades residents v1";
        public List<ResidentRecord> Beds = new List<ResidentRecord>();

        public ResidentRecord Find(string bed)
        {
            // Returns the first record with an exactly matching bed, or null.
            return Beds.FirstOrDefault(r => r.Bed == bed);
        }

        /// <summary>
        /// "R" writes values that read back to the same number, so positions and times survive a
        /// save and load.
        /// </summary>
        static string F(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        public string Serialize()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (ResidentRecord r in Beds)
            {
                sb.Append(r.Bed).Append('\t').Append(r.Creator.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(r.Accepted ? '1' : '0').Append('\t').Append(r.Spawned ? '1' : '0').Append('\t')
                    .Append(F(r.RespawnAt)).Append('\t')
                    .Append(F(r.X)).Append('\t')
                    .Append(F(r.Z)).Append('\n');
            }
            return sb.ToString();
        }

        public static ResidentState Parse(string text)
        {
            var state = new ResidentState();
            if (string.IsNullOrEmpty(text)) return state;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in text.Split('\n'))
            {
                // Comment lines, blank lines, lines with fewer than seven columns and lines
                // without a bed are skipped. The first line with a given bed name claims it, even
                // if its numbers then fail to parse, and any later line with that name is ignored.
                string line = raw.Trim('\r', ' ');
                if (line.Length == 0 || line[0] == '#') continue;
                string[] c = line.Split('\t');
                if (c.Length < 7 || c[0].Length == 0) continue;
                if (!seen.Add(c[0])) continue;
                if (!long.TryParse(c[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long creator)) continue;
                if (!double.TryParse(c[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double at)) continue;
                if (!float.TryParse(c[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)) continue;
                if (!float.TryParse(c[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) continue;
                // Only the text "1" makes a flag true. Columns past the seventh are ignored.
                state.Beds.Add(new ResidentRecord
                {
                    Bed = c[0], Creator = creator, Accepted = c[2] == "1", Spawned = c[3] == "1",
                    RespawnAt = at, X = x, Z = z,
                });
            }
            return state;
        }
    }
}
