/*
 * Converts pirate raid state to and from a line-based text form. The text holds a header line, the
 * raid clock as 'next' and 'last', and, when a ship is running, a block of keyed lines from 'ship'
 * to 'end'. Serialize writes numbers with the invariant culture, with doubles and floats in
 * round-trip form, and passes free text through CampState.Clean. Parse works in two modes: it
 * reads header lines until a 'ship' line, then reads ship lines, so each key only counts in its
 * own part. Bad values fall back instead of failing, and a ship is stored only through Keep, which
 * checks it and keeps the first one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renegades.Core
{
    /// <summary>
    /// Pirate raid state: the raid clock and the running ship, round-tripped as text for the save file.
    /// </summary>
    public sealed class PirateState
    {
        /// <summary>
        /// Written as the first line; Parse does not check it and skips it as an unknown key.
        /// </summary>
        public const string Head = "renegade-pirates 1";

        public double NextAt;      // When the next raid may start.
        public double LastStart;   // When the last ship set out.
        public PirateEvent Event;  // The running ship, or null between raids.

        private static readonly System.Globalization.CultureInfo Inv  = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// 'R' formatting gives text that parses back to the same value, so saving and loading
        /// leaves the clock and positions unchanged.
        /// </summary>
        private static string D(double v) { return v.ToString("R", Inv); }
        private static string F(float v)  { return v.ToString("R", Inv); }

        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.Append(Head).Append('\n');
            sb.Append("next ").Append(D(NextAt)).Append('\n');
            sb.Append("last ").Append(D(LastStart)).Append('\n');
            // With no ship, the text ends after the two clock lines.
            var e = Event;
            if (e != null)
            {
                sb.Append("ship ").Append(CampState.Clean(e.Id)).Append('\n');
                sb.Append("started ").Append(D(e.StartedAt)).Append('\n');
                sb.Append("tier ").Append(e.Tier.ToString(Inv)).Append('\n');
                // Four floats for position and yaw; Parse treats the yaw as optional.
                sb.Append("pos ").Append(F(e.X)).Append(' ').Append(F(e.Y)).Append(' ').Append(F(e.Z))
                  .Append(' ').Append(F(e.Yaw)).Append('\n');
                sb.Append("seen ").Append(F(e.LastX)).Append(' ').Append(F(e.LastY)).Append(' ')
                  .Append(F(e.LastZ)).Append('\n');
                sb.Append("leader ").Append(CampState.Clean(e.Leader)).Append('\n');
                sb.Append("crew ").Append(e.Crew.ToString(Inv)).Append(' ')
                  .Append(e.Killed.ToString(Inv)).Append(' ').Append(e.Lost.ToString(Inv)).Append('\n');
                sb.Append("opened ").Append(e.Opened ? "1" : "0").Append(' ')
                  .Append(D(e.OpenedAt)).Append(' ').Append(e.HoldSet ? "1" : "0").Append('\n');
                sb.Append("sunk ").Append(e.Sunk ? "1" : "0").Append(' ').Append(D(e.EndedAt)).Append('\n');
                sb.Append("cargo ").Append(e.OreA.ToString(Inv)).Append(' ').Append(e.OreB.ToString(Inv))
                  .Append(' ').Append(CampState.Clean(e.Reward)).Append('\n');
                sb.Append("expires ").Append(D(e.ExpiresAt)).Append(' ').Append(D(e.ExtendedUntil))
                  .Append(' ').Append(D(e.SinkAt)).Append('\n');
                // The index comes first, then each point as 'x;z' with no spaces inside, e.g.
                // 'route 2 1.5;3 4;-7'.
                sb.Append("route ").Append(e.RouteIndex.ToString(Inv));
                foreach (var p in e.Route) sb.Append(' ').Append(F(p.X)).Append(';').Append(F(p.Z));
                sb.Append('\n');
                sb.Append("loop ").Append(e.RouteLoop.ToString(Inv)).Append('\n');
                // Skipped when empty, so loading text without this line leaves RouteNote at its
                // default.
                if (e.RouteNote != "") sb.Append("routenote ").Append(CampState.Clean(e.RouteNote)).Append('\n');
                sb.Append("warn ").Append(e.Warned.ToString(Inv)).Append('\n');
                if (e.Mages.Any) sb.Append("mages ").Append(e.Mages.Format()).Append('\n');
                foreach (var pl in e.Players)
                    sb.Append("player ").Append(pl.Id.ToString(Inv)).Append(' ')
                      .Append(CampState.Clean(pl.Name)).Append('\n');
                sb.Append("end\n");
            }
            return sb.ToString();
        }

        public static PirateState Parse(string text)
        {
            var state = new PirateState();
            PirateEvent e = null;
            // Removing carriage returns lets CRLF text parse the same way; null text yields a
            // state with default values.
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                int sp = line.IndexOf(' ');
                string key = sp < 0 ? line : line.Substring(0, sp);
                // key is the first word and rest keeps everything after it, so leader, note and
                // player names with spaces survive; a splits rest into tokens for multi-value
                // lines.
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A line that throws is skipped, fields set by earlier lines remain, and parsing
                // goes on with the next line.
                try
                {
                    // Before a ship block only next, last and ship count; any other key, including
                    // the header, is ignored.
                    if (e == null)
                    {
                        // Num keeps the previous value when the text is not a finite number.
                        if (key == "next") state.NextAt = Num(rest, state.NextAt);
                        else if (key == "last") state.LastStart = Num(rest, state.LastStart);
                        else if (key == "ship") e = rest == "" ? null : new PirateEvent { Id = rest };
                        continue;
                    }
                    switch (key)
                    {
                        // Returns to header mode; a second ship block later in the text is still
                        // parsed, but Keep drops it.
                        case "end": Keep(state, e); e = null; break;
                        case "started": e.StartedAt = Num(rest, e.StartedAt); break;
                        case "tier": e.Tier = Int(rest, e.Tier); break;
                        case "pos":
                            // Needs three finite floats, and fewer leave the position unchanged; a
                            // missing or bad fourth value sets yaw to 0.
                            if (a.Length >= 3 && Flt(a[0], out var px) && Flt(a[1], out var py) && Flt(a[2], out var pz))
                            { e.X = px; e.Y = py; e.Z = pz; e.Yaw = a.Length > 3 && Flt(a[3], out var pyaw) ? pyaw : 0f; }
                            break;
                        case "seen":
                            // Only exactly three values are accepted; any other count leaves the
                            // line ignored.
                            if (a.Length == 3 && Flt(a[0], out var sx) && Flt(a[1], out var sy) && Flt(a[2], out var sz))
                            { e.LastX = sx; e.LastY = sy; e.LastZ = sz; }
                            break;
                        case "leader": e.Leader = CampState.Clean(rest); break;
                        case "crew":
                            // Missing or unparsable counts become 0 and negatives clamp to 0, so
                            // 'crew 5 -2 x' gives Crew 5, Killed 0, Lost 0.
                            e.Crew = a.Length > 0 ? Math.Max(0, Int(a[0], 0)) : 0;
                            e.Killed = a.Length > 1 ? Math.Max(0, Int(a[1], 0)) : 0;
                            e.Lost = a.Length > 2 ? Math.Max(0, Int(a[2], 0)) : 0;
                            break;
                        case "opened":
                            // Only the exact token '1' sets a flag; anything else reads as false.
                            e.Opened = a.Length > 0 && a[0] == "1"; e.OpenedAt = a.Length > 1 ? Num(a[1], 0) : 0;
                            e.HoldSet = a.Length > 2 && a[2] == "1";
                            break;
                        case "sunk": e.Sunk = a.Length > 0 && a[0] == "1"; e.EndedAt = a.Length > 1 ? Num(a[1], 0) : 0; break;
                        case "cargo":
                            e.OreA = a.Length > 0 ? Math.Max(0, Int(a[0], 0)) : 0;
                            e.OreB = a.Length > 1 ? Math.Max(0, Int(a[1], 0)) : 0;
                            e.Reward = a.Length > 2 ? CampState.Clean(a[2]) : "";
                            break;
                        case "expires":
                            e.ExpiresAt = a.Length > 0 ? Num(a[0], 0) : 0;
                            e.ExtendedUntil = a.Length > 1 ? Num(a[1], 0) : 0;
                            e.SinkAt = a.Length > 2 ? Num(a[2], 0) : 0;
                            break;
                        case "route":
                            // Cleared first, so a repeated route line replaces the route instead
                            // of appending. Pairs that are not two finite floats are skipped.
                            e.Route.Clear();
                            e.RouteIndex = a.Length > 0 ? Math.Max(0, Int(a[0], 0)) : 0;
                            for (int i = 1; i < a.Length; i++)
                            {
                                string[] q = a[i].Split(';');
                                if (q.Length == 2 && Flt(q[0], out var x) && Flt(q[1], out var z)) e.Route.Add(new PiratePoint(x, z));
                            }
                            break;
                        case "loop": e.RouteLoop = Math.Max(0, Int(rest, 0)); break;
                        case "routenote": e.RouteNote = CampState.Clean(rest); break;
                        case "warn": e.Warned = Math.Max(0, Int(rest, 0)); break;
                        case "mages": e.Mages = MageRoster.Parse(rest); break;
                        case "player":
                            int ws = rest.IndexOf(' ');
                            // The id is the first word and the name is the remainder; an id of 0,
                            // or one that does not parse as a long, skips the line.
                            if (long.TryParse(ws < 0 ? rest : rest.Substring(0, ws), NumberStyles.Integer, Inv, out var pid) && pid != 0)
                                e.AddPlayer(pid, ws < 0 ? "" : rest.Substring(ws + 1));
                            break;
                    }
                }
                catch (Exception) { /* keep the pieces read so far */ }
            }
            // Stores a ship whose block has no closing end line.
            Keep(state, e);
            return state;
        }

        private static void Keep(PirateState state, PirateEvent e)
        {
            // A ship with an empty id, or with a tier that RenegadeTiers.Get does not know, is
            // discarded.
            if (e == null || e.Id == "" || RenegadeTiers.Get(e.Tier) == null) return;
            if (state.Event == null) state.Event = e;   // One ship at a time — a second one is dropped.
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        private static bool Flt(string s, out float v) { return float.TryParse(s, NumberStyles.Float, Inv, out v) && Finite(v); }
        /// <summary>
        /// NaN and infinities are rejected, because double.TryParse accepts them.
        /// </summary>
        private static double Num(string s, double fallback) { return double.TryParse(s, NumberStyles.Float, Inv, out var v) && Finite(v) ? v : fallback; }
        /// <summary>
        /// Out-of-range integers fail TryParse and give the fallback.
        /// </summary>
        private static int Int(string s, int fallback) { return int.TryParse(s, NumberStyles.Integer, Inv, out var v) ? v : fallback; }
    }
}
