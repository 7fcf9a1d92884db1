/*
 * The tower's saved state: the standing tower, if any, and the schedule times. Stored as
 * "key value" lines like CampState; an unreadable line is skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renegades.Core
{
    public sealed class TowerState
    {
        /// <summary>
        /// Serialize writes this as the first line; Parse does not check it, since its key matches
        /// no branch and the line is passed over.
        /// </summary>
        public const string Head = "renegade-tower 1";
        public TowerEvent Tower;
        public double NextAt;
        public double LastStart;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Round-trip format with the invariant culture, so Num reads back the same double whatever
        /// the machine's locale.
        /// </summary>
        private static string D(double v) => v.ToString("R", Inv);
        private static string P(TowerPoint p) => D(p.X) + " " + D(p.Y) + " " + D(p.Z);

        /// <summary>
        /// Writes next and last always, then, only when a tower stands, the tower line before all
        /// its fields, because Parse ignores every field that arrives while no tower has been read.
        /// Lists go one line per element.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(Head).Append('\n');
            sb.Append("next ").Append(D(NextAt)).Append('\n');
            sb.Append("last ").Append(D(LastStart)).Append('\n');
            TowerEvent t = Tower;
            if (t == null) return sb.ToString();
            sb.Append("tower ").Append(CampState.Clean(t.Id)).Append('\n');
            sb.Append("started ").Append(D(t.StartedAt)).Append('\n');
            sb.Append("pos ").Append(P(new TowerPoint { X = t.X, Y = t.Y, Z = t.Z })).Append('\n');
            // The six integers are written in the order Parse assigns them; changing either side
            // alone shifts every value after the change.
            sb.Append("numbers ").Append(string.Join(" ", new[] { t.Seed, t.Floors, t.Count, t.WallCount, t.Sentries, t.Garrison }.Select(i => i.ToString(Inv)))).Append('\n');
            sb.Append("wall ").Append(D(t.WallRadius)).Append(' ').Append(D(t.WalkY)).Append('\n');
            sb.Append("flags ").Append(t.LeaderDown ? 1 : 0).Append(' ').Append(t.ChestOpen ? 1 : 0).Append(' ').Append(t.Scheduled ? 1 : 0).Append('\n');
            sb.Append("times ").Append(D(t.OpenedAt)).Append(' ').Append(D(t.EmptiedAt)).Append(' ').Append(D(t.EndedAt)).Append('\n');
            if (t.Chest != null) sb.Append("chest ").Append(P(t.Chest)).Append('\n');
            foreach (TowerPoint p in t.Points) sb.Append("point ").Append(P(p)).Append('\n');
            foreach (string item in t.Loot) sb.Append("loot ").Append(CampState.Clean(item)).Append('\n');
            foreach (TowerTerrainZone z in t.Terrain)
                sb.Append("zone ").Append(z.ZoneX.ToString(Inv)).Append(' ').Append(z.ZoneY.ToString(Inv)).Append(' ')
                  .Append(z.Created ? 1 : 0).Append(' ').Append(CampState.Clean(z.Original)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Null reads as empty and carriage returns are dropped. Each line splits at its first
        /// space into a key and space-separated values. Any exception inside a line skips only the
        /// rest of that line, so fields set earlier stay: "pos 1 2" sets X to 1 and Y to 2, then
        /// reading the missing third value throws and Z keeps its default.
        /// </summary>
        public static TowerState Parse(string text)
        {
            var state = new TowerState();
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                int sp = line.IndexOf(' ');
                string key = sp < 0 ? line : line.Substring(0, sp);
                string[] v = (sp < 0 ? "" : line.Substring(sp + 1)).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Taken before the branch runs, so a tower line replaces any earlier tower and its
                // fields, and fields before the first tower line are dropped by the continue.
                TowerEvent t = state.Tower;
                try
                {
                    if (key == "next") state.NextAt = Num(v[0]);
                    else if (key == "last") state.LastStart = Num(v[0]);
                    else if (key == "tower" && v.Length > 0) state.Tower = new TowerEvent { Id = v[0] };
                    else if (t == null) continue;
                    else if (key == "started") t.StartedAt = Num(v[0]);
                    else if (key == "pos") { t.X = (float)Num(v[0]); t.Y = (float)Num(v[1]); t.Z = (float)Num(v[2]); }
                    else if (key == "numbers")
                    {
                        // All values are parsed before any assignment, so one bad integer drops
                        // the line; with only three, Seed, Floors and Count are set before reading
                        // the fourth throws, and extra ones are ignored.
                        int[] n = v.Select(s => int.Parse(s, Inv)).ToArray();
                        t.Seed = n[0]; t.Floors = n[1]; t.Count = n[2]; t.WallCount = n[3]; t.Sentries = n[4]; t.Garrison = n[5];
                    }
                    else if (key == "wall") { t.WallRadius = (float)Num(v[0]); t.WalkY = (float)Num(v[1]); }
                    else if (key == "flags") { t.LeaderDown = v[0] == "1"; t.ChestOpen = v[1] == "1"; t.Scheduled = v[2] == "1"; }
                    else if (key == "times") { t.OpenedAt = Num(v[0]); t.EmptiedAt = Num(v[1]); t.EndedAt = Num(v[2]); }
                    else if (key == "chest") t.Chest = Point(v);
                    else if (key == "point") t.Points.Add(Point(v));
                    else if (key == "loot" && v.Length > 0) t.Loot.Add(string.Join(" ", v));
                    else if (key == "zone")
                        t.Terrain.Add(new TowerTerrainZone { ZoneX = int.Parse(v[0], Inv), ZoneY = int.Parse(v[1], Inv), Created = v[2] == "1", Original = v.Length > 3 ? v[3] : "" });
                }
                catch (Exception) { }
            }
            return state;
        }

        private static TowerPoint Point(string[] v) => new TowerPoint { X = (float)Num(v[0]), Y = (float)Num(v[1]), Z = (float)Num(v[2]) };

        /// <summary>
        /// Rejects NaN and infinities by throwing, which Parse's catch turns into a skipped line;
        /// "1e400" either overflows or reads as infinity, so it is dropped too.
        /// </summary>
        private static double Num(string s)
        {
            double v = double.Parse(s, NumberStyles.Float, Inv);
            if (double.IsNaN(v) || double.IsInfinity(v)) throw new FormatException(s);
            return v;
        }
    }
}
