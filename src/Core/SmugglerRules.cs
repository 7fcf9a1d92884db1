using System;
using System.Collections.Generic;
using System.Globalization;
using Elralix.Pings;

namespace Renegades.Core
{
    // Where the smuggler's ship may anchor: open water of the right depth with a shore close by.
    public static class SmugglerSite
    {
        public const float RingMin = 300f, RingMax = 1500f, MinDepth = 3f, MaxDepth = 10f, HullDepth = 2.5f;
        public const float ShoreDistance = 60f, ShoreStep = 20f, ShoreRise = 0.5f;
        public const int Directions = 16, TriesPerTick = 40, MaxTicks = 30;
        public const float HereDistance = 30f;

        // null when the ship can anchor here: water of the right depth, ground rising toward land within ShoreDistance, and the hull clear. Otherwise why not.
        public static string Check(Func<float, float, float> height, float x, float z, float water, out float yaw)
        {
            // Yaw stays 0 for every refusal before a shore is found.
            yaw = 0f;
            // Positive depth means the ground is under water: water 30 over ground 25 is depth 5,
            // inside 3..10.
            float depth = water - height(x, z);
            if (depth <= 0f) return "суша";
            if (depth < MinDepth) return "мелко";
            if (depth > MaxDepth) return "глубоко";
            float shoreX, shoreZ;
            if (!Shore(height, x, z, water, out shoreX, out shoreZ)) return "берег далеко";
            // A quarter turn from the bearing to the shore, brought back under 360 by one
            // subtraction.
            yaw = PirateRoute.Yaw(shoreX - x, shoreZ - z) + 90f;
            if (yaw >= 360f) yaw -= 360f;
            // On a hull refusal the yaw is still the one computed above.
            return PiratePlanner.WaterCheck(height, x, z, yaw, water, HullDepth) == null ? null : "мелко под корпусом";
        }

        // The nearest point in rings around (x, z) where the ground rises above the water.
        public static bool Shore(Func<float, float, float> height, float x, float z, float water, out float shoreX, out float shoreZ)
        {
            // Radii 20, 40 and 60. The 0.01 tolerance keeps the last ring even if the float sum
            // lands a hair above 60.
            for (float radius = ShoreStep; radius <= ShoreDistance + 0.01f; radius += ShoreStep)
                for (int i = 0; i < Directions; i++)
                {
                    // 16 bearings 22.5° apart; i = 0 points along +z, because sin 0 = 0 and cos 0
                    // = 1.
                    double angle = 2.0 * Math.PI * i / Directions;
                    float px = x + (float)(radius * Math.Sin(angle)), pz = z + (float)(radius * Math.Cos(angle));
                    // Ground must stand at least ShoreRise above the water, so ground barely at
                    // the waterline is not shore.
                    if (height(px, pz) < water + ShoreRise) continue;
                    shoreX = px;
                    shoreZ = pz;
                    return true;
                }
            // On failure the outs are the centre itself.
            shoreX = x;
            shoreZ = z;
            return false;
        }

        // How many times each reason came up, most first with the name breaking a tie.
        public static string Reasons(IDictionary<string, int> reasons)
        {
            List<KeyValuePair<string, int>> sorted = new List<KeyValuePair<string, int>>(reasons);
            sorted.Sort(delegate (KeyValuePair<string, int> a, KeyValuePair<string, int> b)
            {
                // Highest count first, ties by ordinal name: {мелко 5, суша 5, глубоко 9} gives
                // "глубоко 9, мелко 5, суша 5". An empty dictionary gives "".
                return b.Value == a.Value ? string.CompareOrdinal(a.Key, b.Key) : b.Value.CompareTo(a.Value);
            });
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> kv in sorted) parts.Add(kv.Key + " " + kv.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", parts.ToArray());
        }
    }

    // The numbers the schedule follows, and the judgements on a stay.
    public static class SmugglerTerms
    {
        public const double FirstDelaySeconds = 10.0 * 60.0;
        public const double RetrySeconds = 10.0 * 60.0;
        public const double LostSeconds = 30.0;
        public const float PingSeconds = 5f;

        // A world with no schedule yet gets its first stay FirstDelaySeconds from now.
        public static double InitialNext(double nextAt, double now) { return nextAt <= 0.0 ? now + FirstDelaySeconds : nextAt; }

        /// <summary>
        /// A null stay never expires; expiry counts from ExpiresAt itself, inclusive.
        /// </summary>
        public static bool Expired(SmugglerStay stay, double now) { return stay != null && now >= stay.ExpiresAt; }

        // Lost once it has not been found for LostSeconds in a row, not the instant it stops being seen. A find resets it.
        public static bool Lost(bool found, double now, ref double since)
        {
            // since = -1 marks "seen"; the caller must keep since between calls for the 30-second
            // window to work.
            if (found) { since = -1.0; return false; }
            if (since < 0.0) since = now;
            // Unseen from 100 means lost at 130, unless a find in between resets the count.
            return now - since >= LostSeconds;
        }

        // How much black metal this stay has bought in all.
        public static long Metal(SmugglerStay stay)
        {
            long metal = 0L;
            // Negative per-seller counts add nothing; the sum is long so many sellers cannot
            // overflow it.
            if (stay != null) foreach (KeyValuePair<string, int> entry in stay.Metal) metal += Math.Max(0, entry.Value);
            return metal;
        }
    }

    // Words the player and the admin read about the ship's stay and the ping.
    public static class SmugglerTexts
    {
        public const string PingName = "Контрабандист";
        public const string Arrived = "У берега встал на якорь корабль контрабандиста. Он скупает чёрный металл за монеты и сдаёт внаём бойцов.";
        public const string Left = "Контрабандист снялся с якоря.";
        public const string HelmLocked = "Корабль контрабандиста стоит на якоре.";
        public const string HoldClosed = "Трюм контрабандиста заперт.";

        public static string PingDetail(double expiresAt, double now)
        {
            // Once expired, the detail carries no time left.
            return PingChannels.Detail("{dist}", now < expiresAt ? "уйдёт через " + PingChannels.Minutes(expiresAt - now) : "");
        }

        // Когда ждать стоянку — admin status.
        public static string Schedule(SmugglerState s, double now, int playersOnline, SmugglerNumbers n)
        {
            if (!n.SmugglerEnabled) return "расписание выключено (Smuggler.Enabled или General.Enabled = false)";
            // Past NextAt the wording depends only on players online; Due also needs no ship
            // anchored.
            if (now < s.NextAt) return "следующая стоянка — не раньше чем через " + CampPlanner.Minutes(s.NextAt - now);
            return playersOnline > 0
                ? "срок стоянки пришёл — при ближайшей проверке"
                : "срок стоянки пришёл, ждёт игроков на поверхности мира";
        }
    }

    // The ship's current stay: where, when it goes, the tier, the trader, what has been paid out, and the black metal bought from each seller.
    public sealed class SmugglerStay
    {
        public string Id = "";
        public double StartedAt, ExpiresAt;
        public int Tier;
        public float X, Y, Z, Yaw;
        public string Trader = "";
        public long Paid;
        public readonly Dictionary<string, int> Metal = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    public sealed class SmugglerState
    {
        /// <summary>
        /// Parse does not check this line; it is skipped like any unknown line.
        /// </summary>
        public const string Head = "renegade-smuggler 1";

        public double NextAt;     // when the next stay may begin
        public double LastStart;
        public SmugglerStay Stay;
        public readonly List<MercSquad> Squads = new List<MercSquad>();

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// "R" round-trips, so a reload gets back exactly the saved double or float.
        /// </summary>
        static string D(double v) { return v.ToString("R", Inv); }
        static string F(float v) { return v.ToString("R", Inv); }
        /// <summary>
        /// A newline inside a name would split the record in two; spaces are kept.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim(); }

        public string Serialize()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(Head).Append('\n');
            text.Append("next ").Append(D(NextAt)).Append('\n');
            text.Append("last ").Append(D(LastStart)).Append('\n');
            if (Stay != null)
            {
                // The trader goes last so that it may hold spaces; Parse joins every field from
                // the tenth on.
                text.Append("stay ").Append(Clean(Stay.Id)).Append(' ').Append(D(Stay.StartedAt)).Append(' ').Append(D(Stay.ExpiresAt)).Append(' ')
                    .Append(Stay.Tier.ToString(Inv)).Append(' ').Append(F(Stay.X)).Append(' ').Append(F(Stay.Y)).Append(' ').Append(F(Stay.Z)).Append(' ')
                    .Append(F(Stay.Yaw)).Append(' ').Append(Clean(Stay.Trader)).Append('\n');
                // The paid and metal lines must follow the stay line: Parse drops them when no
                // stay was read before.
                text.Append("paid ").Append(Stay.Paid.ToString(Inv)).Append('\n');
                foreach (KeyValuePair<string, int> sold in Stay.Metal)
                    text.Append("metal ").Append(sold.Value.ToString(Inv)).Append(' ').Append(Clean(sold.Key)).Append('\n');
            }
            // Squads are written whether or not a ship is anchored, since they outlive a stop.
            foreach (MercSquad squad in Squads)
                text.Append("squad ").Append(Clean(squad.Id)).Append(' ').Append(squad.Hirer.ToString(Inv)).Append(' ').Append(squad.Kind.ToString(Inv)).Append(' ')
                    .Append(squad.Tier.ToString(Inv)).Append(' ').Append(D(squad.Until)).Append(' ').Append(Clean(squad.HirerName)).Append('\n');
            return text.ToString();
        }

        static bool HasSquad(SmugglerState s, string id)
        {
            foreach (MercSquad squad in s.Squads) if (squad.Id == id) return true;
            return false;
        }

        public static SmugglerState Parse(string text)
        {
            SmugglerState s = new SmugglerState();
            // Each line stands alone. Unknown or malformed lines are skipped, and a repeated next
            // or last line overwrites the earlier one.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // Split on single spaces, so a doubled space makes an empty field; the checks
                // below reject that in the required positions.
                string[] p = raw.Trim().Split(' ');
                double v, u, w;
                switch (p[0])
                {
                    case "next":
                        if (p.Length == 2 && double.TryParse(p[1], NumberStyles.Float, Inv, out v)) s.NextAt = v;
                        break;
                    case "last":
                        if (p.Length == 2 && double.TryParse(p[1], NumberStyles.Float, Inv, out u)) s.LastStart = u;
                        break;
                    case "stay":
                        int tier;
                        // All nine leading fields must parse and the tier must exist, or no stay
                        // is loaded. A later valid stay line replaces an earlier one.
                        if (p.Length >= 9 && p[1] != "" && double.TryParse(p[2], NumberStyles.Float, Inv, out v) && double.TryParse(p[3], NumberStyles.Float, Inv, out w)
                            && int.TryParse(p[4], NumberStyles.None, Inv, out tier) && RenegadeTiers.Get(tier) != null
                            && float.TryParse(p[5], NumberStyles.Float, Inv, out float sx) && float.TryParse(p[6], NumberStyles.Float, Inv, out float sy)
                            && float.TryParse(p[7], NumberStyles.Float, Inv, out float sz) && float.TryParse(p[8], NumberStyles.Float, Inv, out float syaw))
                            s.Stay = new SmugglerStay { Id = p[1], StartedAt = v, ExpiresAt = w, Tier = tier, X = sx, Y = sy, Z = sz, Yaw = syaw,
                                Trader = string.Join(" ", p, 9, p.Length - 9) };
                        break;
                    case "paid":
                        // NumberStyles.None refuses negative or signed amounts.
                        if (s.Stay != null && p.Length == 2 && long.TryParse(p[1], NumberStyles.None, Inv, out long coins)) s.Stay.Paid = coins;
                        break;
                    case "metal":
                        if (s.Stay != null && p.Length >= 3 && p[2] != "" && int.TryParse(p[1], NumberStyles.None, Inv, out int metal))
                            s.Stay.Metal[string.Join(" ", p, 2, p.Length - 2)] = metal;
                        break;
                    case "squad":
                        long who;
                        int kind, squadTier;
                        double until;
                        // A kind this mod version does not know, a tier that does not exist, a nameless or ownerless entry: the record is set aside rather than
                        // half-loaded.
                        if (p.Length >= 6 && p[1] != "" && long.TryParse(p[2], NumberStyles.AllowLeadingSign, Inv, out who)
                            && int.TryParse(p[3], NumberStyles.None, Inv, out kind) && kind < MercRules.Kinds
                            && int.TryParse(p[4], NumberStyles.None, Inv, out squadTier) && RenegadeTiers.Get(squadTier) != null
                            && double.TryParse(p[5], NumberStyles.Float, Inv, out until) && who != 0 && !double.IsNaN(until) && !double.IsInfinity(until) && !HasSquad(s, p[1]))
                            s.Squads.Add(new MercSquad { Id = p[1], Hirer = who, Kind = kind, Tier = squadTier, Until = until,
                                HirerName = string.Join(" ", p, 6, p.Length - 6) });
                        break;
                }
            }
            return s;
        }
    }

    // When the next stay may begin.
    public static class SmugglerSchedule
    {
        // Due when the schedule is on, no ship is anchored, someone is online and the time has come.
        public static bool Due(SmugglerState s, double now, int playersOnline, SmugglerNumbers n) { return n.SmugglerEnabled && s.Stay == null && playersOnline > 0 && now >= s.NextAt; }

        // The next stay comes EverySeconds after this one started.
        public static double Next(double startedAt, SmugglerNumbers n) { return startedAt + n.EverySeconds; }
    }
}
