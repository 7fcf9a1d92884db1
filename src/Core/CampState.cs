/*
 * Saves and loads the running camps and the schedule times as plain text, one "key value" pair per
 * line. Serialize writes the header, the next and last times, then one block per camp closed by
 * "end". Parse reads these lines back, filling the open camp and passing each finished block to
 * Keep, which drops invalid or duplicate camps and clamps the counters. Camp holds one camp's
 * fields, its players and seen ids; CampPlayer is one named player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renegades.Core
{
    // Действующие лагеря и время следующего запуска. Хранится строками
    // «ключ значение»; разбор терпим к ошибкам: негодная строка
    // пропускается, негодный лагерь отбрасывается.
    public sealed class CampState
    {
        /// <summary>
        /// Written as the first line; Parse does not look for it and ignores it as an unknown key.
        /// </summary>
        public const string Head = "renegade-camps 1";
        public readonly List<Camp> Camps = new List<Camp>();
        public double NextAt;
        public double LastStart;

        /// <summary>
        /// Matches the id exactly and returns null when no camp has it.
        /// </summary>
        public Camp Find(string id) { return Camps.FirstOrDefault(c => c.Id == id); }

        /// <summary>
        /// Control characters, line breaks included, become spaces and the result is trimmed, so a
        /// written value cannot split its line; null gives an empty string.
        /// </summary>
        public static string Clean(string s)
        {
            char[] cs = (s ?? "").ToCharArray();
            for (int i = 0; i < cs.Length; i++) if (char.IsControl(cs[i])) cs[i] = ' ';
            return new string(cs).Trim();
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string D(double v)
        {
            // The "R" format lets the text parse back to the same value.
            return v.ToString("R", Inv);
        }

        private static string F(float v)
        {
            return v.ToString("R", Inv);
        }

        public string Serialize()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Head).Append('\n');
            sb.Append("next ").Append(D(NextAt)).Append('\n');
            sb.Append("last ").Append(D(LastStart)).Append('\n');
            foreach (Camp c in Camps)
            {
                // Ids and names are cleaned on write so each stays on its own line.
                sb.Append("camp ").Append(Clean(c.Id)).Append('\n');
                sb.Append("started ").Append(D(c.StartedAt)).Append('\n');
                sb.Append("tier ").Append(c.Tier.ToString(Inv)).Append('\n');
                sb.Append("pos ").Append(F(c.X)).Append(' ')
                    .Append(F(c.Y)).Append(' ').Append(F(c.Z)).Append('\n');
                sb.Append("seed ").Append(c.Seed.ToString(Inv)).Append('\n');
                sb.Append("leader ").Append(Clean(c.Leader)).Append('\n');
                sb.Append("total ").Append(c.Total.ToString(Inv)).Append('\n');
                sb.Append("killed ").Append(c.Killed.ToString(Inv)).Append('\n');
                sb.Append("lost ").Append(c.Lost.ToString(Inv)).Append('\n');
                sb.Append("cleared ").Append(c.Cleared ? "1" : "0").Append(' ').Append(D(c.ClearedAt)).Append('\n');
                sb.Append("chest ").Append(c.ChestPlaced ? "1" : "0").Append('\n');
                sb.Append("expires ").Append(D(c.ExpiresAt)).Append('\n');
                // The mages line is written only when the roster has entries.
                if (c.Mages.Any) sb.Append("mages ").Append(c.Mages.Format()).Append('\n');
                foreach (CampPlayer p in c.Players)
                    sb.Append("player ").Append(p.Id.ToString(Inv)).Append(' ').Append(Clean(p.Name)).Append('\n');
                // Seen ids are sorted, so the same state always gives the same text.
                foreach (long uid in c.Seen.OrderBy(i => i))
                    sb.Append("seen ").Append(uid.ToString(Inv)).Append('\n');
                sb.Append("end\n");
            }
            return sb.ToString();
        }

        public static CampState Parse(string text)
        {
            CampState state = new CampState();
            Camp current = null;
            // Removing CR makes CRLF text parse like LF text.
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                // The key is everything before the first space and the value is the trimmed rest;
                // a line without a space, such as "end", is a key with an empty value.
                int sp = line.IndexOf(' ');
                string key = sp < 0 ? line : line.Substring(0, sp);
                string value = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                // An exception on one line is swallowed, so that line is skipped and parsing goes
                // on.
                try
                {
                    // Outside a camp only next, last and camp are read. A camp line with an empty
                    // id leaves current null, so its fields land here and are dropped until the
                    // next camp line.
                    if (current == null)
                    {
                        switch (key)
                        {
                            case "next": state.NextAt = Num(value, state.NextAt); break;
                            case "last": state.LastStart = Num(value, state.LastStart); break;
                            case "camp": current = value != "" ? new Camp { Id = value } : null; break;
                        }
                        continue;
                    }
                    switch (key)
                    {
                        case "camp":
                            // A new camp line closes the previous block even without an end line.
                            Keep(state, current);
                            current = value != "" ? new Camp { Id = value } : null;
                            break;
                        case "end":
                            Keep(state, current);
                            current = null;
                            break;
                        case "started": current.StartedAt = Num(value, current.StartedAt); break;
                        case "tier": current.Tier = Int(value, current.Tier); break;
                        case "pos":
                            // The position changes only when the line holds exactly three finite
                            // numbers; otherwise the earlier values stay.
                            string[] v = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            float x, y, z;
                            if (v.Length != 3 || !float.TryParse(v[0], NumberStyles.Float, Inv, out x)
                                || !float.TryParse(v[1], NumberStyles.Float, Inv, out y)
                                || !float.TryParse(v[2], NumberStyles.Float, Inv, out z)
                                || !Finite(x) || !Finite(y) || !Finite(z)) break;
                            current.X = x; current.Y = y; current.Z = z;
                            break;
                        case "seed": current.Seed = Int(value, current.Seed); break;
                        case "leader": current.Leader = Clean(value); break;
                        // Negative counts become 0; Keep later clamps them against Total.
                        case "total": current.Total = Math.Max(0, Int(value, current.Total)); break;
                        case "killed": current.Killed = Math.Max(0, Int(value, current.Killed)); break;
                        case "lost": current.Lost = Math.Max(0, Int(value, current.Lost)); break;
                        case "cleared":
                            string[] cl = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            current.Cleared = cl.Length > 0 && cl[0] == "1";
                            // A missing or invalid cleared time becomes 0.
                            current.ClearedAt = cl.Length > 1 ? Num(cl[1], 0) : 0;
                            break;
                        case "chest": current.ChestPlaced = value == "1"; break;
                        case "expires": current.ExpiresAt = Num(value, current.ExpiresAt); break;
                        case "mages": current.Mages = MageRoster.Parse(value); break;
                        case "player":
                            int pf = value.IndexOf(' ');
                            long pid;
                            // A player needs a nonzero numeric id; the name is the rest after the
                            // first space and may be empty.
                            if (!long.TryParse(pf < 0 ? value : value.Substring(0, pf), NumberStyles.Integer, Inv, out pid) || pid == 0)
                                break;
                            current.AddPlayer(pid, pf < 0 ? "" : value.Substring(pf + 1));
                            break;
                        case "seen":
                            long uid;
                            if (long.TryParse(value, NumberStyles.Integer, Inv, out uid) && uid != 0) current.Seen.Add(uid);
                            break;
                    }
                }
                catch (Exception) { }
            }
            // The last block is kept even when the text ends without an end line.
            Keep(state, current);
            return state;
        }

        private static void Keep(CampState state, Camp camp)
        {
            // A camp is dropped when it has no id, a tier for which RenegadeTiers.Get returns
            // null, or a Total of 0 or less. A later camp with an id already kept is dropped too,
            // so the first one wins.
            if (camp == null || camp.Id == "" || RenegadeTiers.Get(camp.Tier) == null || camp.Total <= 0) return;
            if (state.Find(camp.Id) != null) return;
            // Killed is capped at Total and Lost at what remains: Total 5, Killed 7 and Lost 2
            // give Killed 5 and Lost 0.
            camp.Killed = Math.Min(camp.Killed, camp.Total);
            camp.Lost = Math.Min(camp.Lost, camp.Total - camp.Killed);
            state.Camps.Add(camp);
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }
        private static double Num(string s, double fallback)
        {
            // NaN and infinities, which the Float style accepts, are rejected and the fallback is
            // returned.
            double v; return double.TryParse(s, NumberStyles.Float, Inv, out v) && Finite(v) ? v : fallback;
        }
        private static int Int(string s, int fallback)
        {
            // Unparsable text, including values outside the int range, returns the fallback.
            int v; return int.TryParse(s, NumberStyles.Integer, Inv, out v) ? v : fallback;
        }
    }

    public sealed class Camp
    {
        public string Id = "";
        public double StartedAt;
        public int Tier;
        public float X, Z, Y;
        public int Seed;
        public string Leader = "";
        public MageRoster Mages = new MageRoster();
        public readonly HashSet<long> Seen = new HashSet<long>();
        public int Total, Killed, Lost;
        public bool Cleared;
        public double ClearedAt, ExpiresAt;
        public bool ChestPlaced;

        public readonly List<CampPlayer> Players = new List<CampPlayer>();

        // true — добавлен новый игрок или дописано имя прежде безымянного
        public bool AddPlayer(long id, string name)
        {
            // Ids stay unique: a known id only gets its name filled in when it had none, and
            // otherwise nothing changes.
            CampPlayer existing = Players.FirstOrDefault(o => o.Id == id);
            if (existing != null)
            {
                if (existing.Name == "" && !string.IsNullOrEmpty(name))
                {
                    existing.Name = CampState.Clean(name);
                    return true;
                }
                return false;
            }
            Players.Add(new CampPlayer(id, name));
            return true;
        }

        // Сколько бойцов лагеря ещё не убиты и не потеряны.
        public int Expected { get { return Math.Max(0, Total - Killed - Lost); } }
    }

    public sealed class CampPlayer
    {
        public long Id;
        public string Name = "";

        public CampPlayer() { }
        /// <summary>
        /// The name is cleaned, so null becomes empty.
        /// </summary>
        public CampPlayer(long id, string name) { Id = id; Name = CampState.Clean(name); }
    }
}
