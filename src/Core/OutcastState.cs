/*
 * Saves and restores the outcast schedule and at most one running hunt as newline-separated "key
 * value" lines. Serialize writes the header and the next and last times. If a hunt exists, it then
 * writes a block that opens with "hunt <id>" and closes with "end". Parse reads the lines in
 * order: outside a block only next, last and hunt count, and inside a block each key fills one
 * hunt field. A missing, unknown or unparsable value keeps the previous value, and Keep decides
 * whether the finished block becomes the state's hunt.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renegades.Core
{
    /// The outcast schedule and the running hunt, saved as text lines.
    public sealed class OutcastState
    {
        public const string Head = "renegade-outcast 1";
        public double NextAt;
        public double LastStart;
        public OutcastHunt Hunt;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The "R" round-trip format with the invariant culture writes '.' decimals on any locale,
        /// so Num and Vec read back the same value.
        /// </summary>
        private static string D(double v) => v.ToString("R", Inv);
        private static string F(float v) => v.ToString("R", Inv);

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(Head).Append('\n');
            sb.Append("next ").Append(D(NextAt)).Append('\n');
            sb.Append("last ").Append(D(LastStart)).Append('\n');
            var h = Hunt;
            if (h != null)
            {
                sb.Append("hunt ").Append(CampState.Clean(h.Id)).Append('\n');
                sb.Append("started ").Append(D(h.StartedAt)).Append('\n');
                sb.Append("expires ").Append(D(h.ExpiresAt)).Append('\n');
                sb.Append("tier ").Append(h.Tier.ToString(Inv)).Append('\n');
                sb.Append("seed ").Append(h.Seed.ToString(Inv)).Append('\n');
                sb.Append("pos ").Append(F(h.X)).Append(' ').Append(F(h.Y)).Append(' ').Append(F(h.Z)).Append('\n');
                sb.Append("seen ").Append(F(h.LastX)).Append(' ').Append(F(h.LastY)).Append(' ').Append(F(h.LastZ)).Append('\n');
                sb.Append("name ").Append(CampState.Clean(h.Name)).Append('\n');
                sb.Append("kit ").Append(string.Join(",", h.Kit.Select(CampState.Clean))).Append('\n');
                sb.Append("drop ").Append(CampState.Clean(h.Drop)).Append('\n');
                sb.Append("retinue ").Append(h.Retinue.ToString(Inv)).Append('\n');
                // Three fields on one line: the kill flag, the kill time and the by-players flag,
                // such as "killed 1 1234.5 1". Parse reads them by position.
                sb.Append("killed ").Append(h.Killed ? "1" : "0").Append(' ').Append(D(h.KilledAt))
                    .Append(' ').Append(h.ByPlayers ? "1" : "0").Append('\n');
                sb.Append("dropped ").Append(h.Dropped ? "1" : "0").Append('\n');
                // The mages line is written only when the roster has any entries. Without the
                // line, a parsed hunt keeps the empty roster from its field initializer.
                if (h.Mages.Any) sb.Append("mages ").Append(h.Mages.Format()).Append('\n');
                // One line per player holds the id, then the name. Parse takes everything after
                // the first space as the name, so a name may contain spaces.
                foreach (var p in h.Players)
                    sb.Append("player ").Append(p.Id.ToString(Inv)).Append(' ').Append(CampState.Clean(p.Name)).Append('\n');
                // "end" closes the block so that Parse hands the hunt to Keep.
                sb.Append("end\n");
            }
            return sb.ToString();
        }

        public static OutcastState Parse(string text)
        {
            var state = new OutcastState();
            OutcastHunt hunt = null;
            // Null text counts as empty, and carriage returns are dropped so that CRLF saves parse
            // like LF saves. The header line matches no key and is ignored.
            foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var line = raw.Trim();
                // The key is the text before the first space, and rest is the trimmed remainder.
                // For example, "pos 1 2 3" gives key "pos" and rest "1 2 3", and a line with no
                // space has an empty rest.
                int space = line.IndexOf(' ');
                var key = space < 0 ? line : line.Substring(0, space);
                var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                try
                {
                    // Outside a block, hunt keys are ignored, and inside one, "next" and "last"
                    // are ignored, because each switch knows only its own keys.
                    if (hunt == null)
                    {
                        switch (key)
                        {
                            case "next":
                                state.NextAt = Num(rest, state.NextAt);
                                break;
                            case "last":
                                state.LastStart = Num(rest, state.LastStart);
                                break;
                            case "hunt":
                                // A "hunt" line without an id opens no block, so the hunt lines
                                // after it are dropped by this switch.
                                if (rest != "") hunt = new OutcastHunt { Id = rest };
                                break;
                        }
                        // This continue stops the "hunt" line that opened a block from also being
                        // read by the inner switch.
                        continue;
                    }
                    switch (key)
                    {
                        case "end":
                            // The hunt is offered to Keep and the block is closed. A second block
                            // still parses, but Keep refuses it once a hunt is kept.
                            Keep(state, hunt);
                            hunt = null;
                            break;
                        case "started":
                            hunt.StartedAt = Num(rest, hunt.StartedAt);
                            break;
                        case "expires":
                            hunt.ExpiresAt = Num(rest, hunt.ExpiresAt);
                            break;
                        case "tier":
                            hunt.Tier = Int(rest, hunt.Tier);
                            break;
                        case "seed":
                            hunt.Seed = Int(rest, hunt.Seed);
                            break;
                        case "pos":
                            if (Vec(rest, out var px, out var py, out var pz))
                            {
                                hunt.X = px;
                                hunt.Y = py;
                                hunt.Z = pz;
                            }
                            break;
                        case "seen":
                            if (Vec(rest, out var sx, out var sy, out var sz))
                            {
                                hunt.LastX = sx;
                                hunt.LastY = sy;
                                hunt.LastZ = sz;
                            }
                            break;
                        case "name":
                            hunt.Name = CampState.Clean(rest);
                            break;
                        case "kit":
                            // The kit is replaced, not appended, so a repeated kit line wins.
                            // Blank items are dropped, so "a,,b " gives "a" and "b".
                            hunt.Kit.Clear();
                            hunt.Kit.AddRange(rest.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(s => s.Trim())
                                .Where(s => s != ""));
                            break;
                        case "drop":
                            hunt.Drop = CampState.Clean(rest);
                            break;
                        case "retinue":
                            // A negative retinue is clamped to 0, while an unparsable one keeps
                            // the previous value.
                            hunt.Retinue = Math.Max(0, Int(rest, hunt.Retinue));
                            break;
                        case "killed":
                            var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            hunt.Killed = parts.Length > 0 && parts[0] == "1";
                            // A missing or unreadable kill time becomes 0, not the previous value.
                            hunt.KilledAt = parts.Length > 1 ? Num(parts[1], 0d) : 0d;
                            hunt.ByPlayers = parts.Length > 2 && parts[2] == "1";
                            break;
                        case "dropped":
                            hunt.Dropped = rest == "1";
                            break;
                        case "mages":
                            hunt.Mages = MageRoster.Parse(rest);
                            break;
                        case "player":
                            int gap = rest.IndexOf(' ');
                            // The id must parse as a long and be nonzero. The name may be empty,
                            // and AddPlayer merges repeated ids.
                            if (long.TryParse(gap < 0 ? rest : rest.Substring(0, gap), NumberStyles.Integer, Inv, out long id)
                                && id != 0L)
                                hunt.AddPlayer(id, gap < 0 ? "" : rest.Substring(gap + 1));
                            break;
                    }
                }
                catch (Exception)
                {
                    // A broken line is skipped; the rest of the save still loads.
                }
            }
            // A block with no closing "end" is still offered here, so a truncated save keeps its
            // hunt if the id and tier pass.
            Keep(state, hunt);
            return state;
        }

        /// Only the first complete hunt with a known tier is kept.
        private static void Keep(OutcastState state, OutcastHunt h)
        {
            // A hunt is refused when it is null, when its id is empty, when RenegadeTiers.Get
            // returns null for its tier, or when a hunt is already kept.
            if (h == null || h.Id == "" || RenegadeTiers.Get(h.Tier) == null || state.Hunt != null) return;
            state.Hunt = h;
        }

        private static bool Vec(string rest, out float x, out float y, out float z)
        {
            // The outputs are zeroed first because an out parameter must be set on every path.
            // Callers use them only when the result is true.
            x = y = z = 0f;
            var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three finite numbers are needed. For example, "1 2" or "1 NaN 3" returns
            // false, and the position stays unchanged.
            return parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, Inv, out x)
                && float.TryParse(parts[1], NumberStyles.Float, Inv, out y)
                && float.TryParse(parts[2], NumberStyles.Float, Inv, out z)
                && Finite(x) && Finite(y) && Finite(z);
        }

        /// <summary>
        /// Takes a double so that float values widen into it. Both NaN and either infinity count as
        /// not finite.
        /// </summary>
        private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

        private static double Num(string s, double fallback)
        {
            // Text such as "NaN" or "Infinity" parses, but it is rejected here and gives the
            // fallback.
            if (!double.TryParse(s, NumberStyles.Float, Inv, out double v) || !Finite(v)) return fallback;
            return v;
        }

        private static int Int(string s, int fallback)
        {
            // Non-numeric text or a value outside the int range gives the fallback.
            if (!int.TryParse(s, NumberStyles.Integer, Inv, out int v)) return fallback;
            return v;
        }
    }
}
