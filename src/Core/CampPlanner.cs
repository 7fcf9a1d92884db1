/*
 * Builds a seeded camp layout around a fire pit and supplies the rules that decide when camps
 * start, how they end, what their garrison is and where they may stand. CampLayout.Build draws
 * from one Random in a fixed order and returns CampPiece records, each holding a position relative
 * to the fire pit, a yaw in degrees and a lift. CampPlanner handles the schedule, garrison slots,
 * tier checks from world keys, and a 64 m zone grid that can be written to text and read back.
 * CampObstacles gives the text reason an obstacle blocks a site, and the CampSite classes carry
 * the delegates, settings and per-stage counters a site search uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    public static class CampLayout
    {
        /// <summary>
        /// Its value equals the default CampSiteSettings.Radius.
        /// </summary>
        public const float Radius = 12f;
        public const float WallRadius = 11f;
        public const float PostRadius = 5f;
        public const int Posts = 8;

        public const string Fire = "fire_pit";
        public const string Spit = "piece_cookingstation";
        public const string Bench = "piece_logbench01";
        public const string Roof = "wood_roof";
        public const string Pole = "wood_pole2";
        public const string BannerPole = "wood_pole_log_4";
        public const string Barrel = "piece_chest_barrel";
        public const string Torch = "piece_groundtorch_wood";
        public const string Wall = "stake_wall";

        public static readonly string[] Rugs = { "rug_straw", "rug_deer", "rug_wolf" };
        public static readonly string[] Banners =
        {
            "piece_banner01", "piece_banner02", "piece_banner03", "piece_banner04",
            "piece_banner05", "piece_banner06", "piece_banner07", "piece_banner08",
            "piece_banner09", "piece_banner10", "piece_banner11"
        };

        /// <summary>
        /// Yields the nine single prefabs, then every rug and every banner, in that order.
        /// </summary>
        public static IEnumerable<string> Prefabs()
        {
            yield return Fire;
            yield return Spit;
            yield return Bench;
            yield return Roof;
            yield return Pole;
            yield return BannerPole;
            yield return Barrel;
            yield return Torch;
            yield return Wall;
            foreach (var r in Rugs) yield return r;
            foreach (var b in Banners) yield return b;
        }

        /// <summary>
        /// The same seed always yields the same list, because every random choice comes from rnd.
        /// The draws go in this order: turn, then a jitter and a rug choice for each of the four
        /// rugs, then the banner. Adding or moving a draw changes the layout for every existing
        /// seed.
        /// </summary>
        public static List<CampPiece> Build(int seed)
        {
            var rnd = new Random(seed);
            float turn = (float)(rnd.NextDouble() * 360);
            var pieces = new List<CampPiece>();
            Add(pieces, Fire, CampPieceKind.Fire, 0, 0, turn);
            Add(pieces, Spit, CampPieceKind.Piece, 0, 0, turn);
            // An empty prefab marks a slot (chest, leader post, posts) that the kind alone
            // describes.
            Polar(pieces, "", CampPieceKind.Chest, 2.2f, turn);

            // The two benches stand on opposite sides, turned sideways to the fire.
            Polar(pieces, Bench, CampPieceKind.Piece, 3.2f, turn + 90f, 90f);
            Polar(pieces, Bench, CampPieceKind.Piece, 3.2f, turn + 270f, 90f);

            Polar(pieces, "", CampPieceKind.LeaderPost, 2.6f, turn + 180f);

            // The post ring: one post every 45°, offset by half a step.
            for (int i = 0; i < Posts; i++)
                Polar(pieces, "", CampPieceKind.Post, PostRadius, turn + 360f / Posts / 2 + 360f / Posts * i);

            // Four rugs, slightly jittered; the first two get a roof on four poles.
            for (int i = 0; i < 4; i++)
            {
                // The jitter stays within ±8° of each diagonal. With turn 0, the first rug lands
                // between 37° and 53°.
                float at = turn + 45 + 90 * i + (float)((rnd.NextDouble() - 0.5) * 16);
                // The rug's Yaw faces the fire, so the roof and poles below line up with it.
                var rug = Polar(pieces, Rugs[rnd.Next(Rugs.Length)], CampPieceKind.Piece, 7.5f, at, null, 0.02f);
                if (i < 2)
                {
                    Add(pieces, Roof, CampPieceKind.Piece, rug.X, rug.Z, rug.Yaw, 2);
                    // The four poles sit at local (±0.9, ±0.95), turned into world space by the
                    // rug's yaw and added to its centre.
                    foreach (float along in new float[] { -0.9f, 0.9f })
                        foreach (float across in new float[] { -0.95f, 0.95f })
                        {
                            Rotate(along, across, rug.Yaw, out var ex, out var ez);
                            Add(pieces, Pole, CampPieceKind.Piece, rug.X + ex, rug.Z + ez, rug.Yaw, 1);
                        }
                }
            }

            // The banner pole and a random banner hung from it.
            var banner = Polar(pieces, BannerPole, CampPieceKind.Piece, 4.2f, turn - 25f, null, 2);
            // The banner hangs 0.25 m along the pole's local x axis and is lifted to 3.9 m.
            Rotate(0.25f, 0f, banner.Yaw, out var bx, out var bz);
            Add(pieces, Banners[rnd.Next(Banners.Length)], CampPieceKind.Piece, banner.X + bx, banner.Z + bz, banner.Yaw, 3.9f);

            // Two barrels on the far side and two standing torches.
            Polar(pieces, Barrel, CampPieceKind.Piece, 9f, turn + 172f);
            Polar(pieces, Barrel, CampPieceKind.Piece, 9f, turn + 188f);
            Polar(pieces, Torch, CampPieceKind.Piece, 10.2f, turn - 8, null, 0.65f);
            Polar(pieces, Torch, CampPieceKind.Piece, 10.2f, turn + 8, null, 0.65f);

            // Four wall sections of four stakes each, centred on the diagonals.
            double step = 10.417414456924059;
            // Stake centres sit from -1.5 to +1.5 steps around each diagonal, about ±15.6°, so
            // none comes within 29.4° of turn, turn+90, turn+180 or turn+270, where the torches
            // and barrels stand.
            for (int q = 0; q < 4; q++)
            {
                // With turn 0 the sections centre on 45°, 135°, 225° and 315°.
                float wallYaw = turn + 45f + 90f * q;
                for (int i = 0; i < 4; i++)
                    Polar(pieces, Wall, CampPieceKind.Piece, WallRadius, wallYaw + (float)((i - 1.5) * step));
            }
            return pieces;
        }

        // Polar coordinates about the fire pit; the piece faces the centre, plus an optional turn.
        static CampPiece Polar(List<CampPiece> list, string prefab, CampPieceKind kind, float radius,
                               float angle, float? turn = null, float lift = 0)
        {
            // With radius 5 and angle 0, x = 5 and z = 0. YawToward(-5, 0) gives -90, which Add
            // normalizes to 270, so the piece faces back along -x toward the centre.
            double radians = angle * Math.PI / 180;
            float x = (float)(radius * Math.Cos(radians));
            float z = (float)(radius * Math.Sin(radians));
            // The inward yaw comes from the piece's own position, so this method needs a nonzero
            // radius; the pieces at the centre go straight through Add instead.
            float back = YawToward(-x, -z); // inward, toward the fire pit
            return Add(list, prefab, kind, x, z, back + (turn ?? 0), lift);
        }

        static CampPiece Add(List<CampPiece> list, string prefab, CampPieceKind kind,
                             float x, float z, float yaw, float lift = 0)
        {
            var piece = new CampPiece { Prefab = prefab, Kind = kind, X = x, Z = z, Yaw = Normalize(yaw), Lift = lift };
            list.Add(piece);
            return piece;
        }

        // Yaw for a piece to face along (dx,dz).
        public static float YawToward(float dx, float dz)
        {
            // Atan2(dx, dz) makes yaw 0 face +z and yaw 90 face +x. A near-zero vector gives 0
            // rather than an arbitrary angle.
            if (dx * dx + dz * dz < 1e-8f) return 0;
            return (float)(Math.Atan2(dx, dz) * 180 / Math.PI);
        }

        public static void Rotate(float lx, float lz, float yaw, out float x, out float z)
        {
            double r = yaw * Math.PI / 180;
            // Local z is forward. At yaw 90, (0, 1) becomes (1, 0), which matches the direction
            // YawToward(1, 0) returns.
            x = (float)(lx * Math.Cos(r) + lz * Math.Sin(r));
            z = (float)(-lx * Math.Sin(r) + lz * Math.Cos(r));
        }

        public static float Normalize(float yaw)
        {
            // C# % keeps the sign of yaw, so -30 stays -30 and becomes 330 after adding 360, while
            // 720 becomes 0.
            float y = yaw % 360;
            return y < 0 ? y + 360 : y;
        }
    }

    public static class CampObstacles
    {
        public const float HereMargin = 15f;

        /// <summary>
        /// A null result means the obstacle does not block. Players never block. Tamed creatures
        /// block only outside Here mode, and only closer than minPlayerDistance. In Here mode the
        /// other kinds are ignored beyond campRadius + 15; with campRadius 12, a player piece at
        /// 27.5 m is ignored and one at 26 m blocks. Only player pieces, tombstones and item stands
        /// return a reason.
        /// </summary>
        public static string Reason(ObstacleKind kind, PlaceMode mode, double distance, double campRadius, double minPlayerDistance)
        {
            switch (kind)
            {
                case ObstacleKind.Player:
                    return null;
                case ObstacleKind.Tamed:
                    if (mode == PlaceMode.Here) return null;
                    return distance < minPlayerDistance ? "ручное существо" : null;
                default:
                    if (mode == PlaceMode.Here && distance > campRadius + HereMargin) return null;
                    switch (kind)
                    {
                        case ObstacleKind.PlayerPiece: return "постройки игроков";
                        case ObstacleKind.Tombstone: return "надгробие";
                        case ObstacleKind.ItemStand: return "подставка с предметом";
                        default: return null;
                    }
            }
        }

        /// <summary>
        /// Returns null when the spread is within the limit, otherwise a warning text.
        /// string.Format is called without a culture, so the current culture sets the decimal
        /// separator.
        /// </summary>
        public static string ReliefWarning(double spread, double maxRelief)
        {
            return spread > maxRelief
                ? string.Format("предупреждение: перепад высот {0:0.0} м больше Camps.MaxRelief ({1:0.0} м) — для расписания такое место не подошло бы", spread, maxRelief)
                : null;
        }
    }

    /// <summary>
    /// Holds the schedule and garrison numbers; each field is marked with its configuration key.
    /// MemberStars starts at 0.
    /// </summary>
    public sealed class CampNumbers
    {
        public int MemberStars;
        public bool Enabled = true;      // Camps.Enabled
        public float IntervalHours = 6f; // Camps.IntervalHours
        public int MaxActive = 2;        // Camps.MaxActive
        public float FirstDelayMinutes = 10f; // Camps.FirstDelayMinutes
        public float LifetimeHours = 24f;     // Camps.LifetimeHours
        public float CleanupMinutes = 30f;    // Camps.CleanupMinutes
        public int GarrisonMin = 4;      // Camps.GarrisonMin
        public int GarrisonMax = 6;      // Camps.GarrisonMax
        public int LeaderStars = 1;      // Camps.LeaderStars
        public int Mages = 1;            // Camps.Mages
        public float LeaderMageChance = 0.25f; // Camps.LeaderMageChance
    }

    public sealed class GarrisonSlot
    {
        public RenegadeRole Role;
        public bool Leader;
        public MageSchool School; // used only when Role is Mage
        /// <summary>
        /// A level is the clamped star count plus one, so 1 to 3.
        /// </summary>
        public int Level = 1;
    }

    public struct CampZone : IEquatable<CampZone>
    {
        public readonly int X, Y;
        public CampZone(int x, int y) { X = x; Y = y; }
        public bool Equals(CampZone other) { return X == other.X && Y == other.Y; }
        public override bool Equals(object obj) { return obj is CampZone && Equals((CampZone)obj); }
        /// <summary>
        /// Multiplication binds before ^, so the hash is (X * 397) ^ Y.
        /// </summary>
        public override int GetHashCode() { return X * 397 ^ Y; }
        /// <summary>
        /// The invariant "X Y" form is what BusyText writes and ParseZones reads back.
        /// </summary>
        public override string ToString() { return X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Y.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }

    public static class CampPlanner
    {
        public const double ZoneSize = 64;
        public const double RetrySeconds = 300;
        public const int MaxGarrison = 10;
        public const int MaxCampTier = 7;

        /// <summary>
        /// The index is the tier. Entry 0 never matches, because TierOfBiome starts at 1, so an
        /// unknown biome gives tier 0.
        /// </summary>
        public static readonly string[] Biomes = { "", "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
        /// <summary>
        /// Key i opens tier i. Tiers 0 and 1 have no key.
        /// </summary>
        public static readonly string[] OpeningKeys = { null, null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        public static int CampOpenTier(ICollection<string> worldKeys)
        {
            return Math.Min(OpenTier(worldKeys), MaxCampTier);
        }

        /// <summary>
        /// Biomes above MaxCampTier, such as DeepNorth at tier 8, give 0, the same as an unknown
        /// biome.
        /// </summary>
        public static int CampTierOfBiome(string biome)
        {
            int tier = TierOfBiome(biome);
            return tier <= MaxCampTier ? tier : 0;
        }

        /// <summary>
        /// A tier above MaxCampTier falls back to MaxCampTier only when poolSize exists and reports
        /// an empty pool for that tier. Otherwise the tier is returned unchanged.
        /// </summary>
        public static int RewardPoolTier(int tier, Func<int, int> poolSize)
        {
            return tier > MaxCampTier && poolSize != null && poolSize(tier) <= 0 ? MaxCampTier : tier;
        }

        public static int TierOfBiome(string biome)
        {
            for (int i = 1; i < Biomes.Length; i++)
                if (string.Equals(Biomes[i], biome, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        /// <summary>
        /// Returns the highest tier whose key is present, without requiring the lower keys. The
        /// keys for eikthyr and bonemass alone give 4. Null keys give 1.
        /// </summary>
        public static int OpenTier(ICollection<string> worldKeys)
        {
            int open = 1;
            for (int i = 2; i < OpeningKeys.Length; i++)
                if (worldKeys != null && worldKeys.Contains(OpeningKeys[i])) open = i;
            return open;
        }

        /// <summary>
        /// A negative min becomes 0, and a max below min puts every point exactly at min.
        /// </summary>
        public static void RingPoint(Random rng, double cx, double cz, double min, double max, out double x, out double z)
        {
            min = Math.Max(0, min);
            max = Math.Max(min, max);
            // Taking the square root of a uniform r² spreads points evenly over the ring's area.
            // Without it, points would crowd toward the inner edge.
            double r = Math.Sqrt(min * min + rng.NextDouble() * (max * max - min * min));
            double a = rng.NextDouble() * 2 * Math.PI;
            x = cx + r * Math.Cos(a);
            z = cz + r * Math.Sin(a);
        }

        /// <summary>
        /// For example, now 1000.7 with last 1000 gives Floor(Max(1000.7, 1001)) = 1001.
        /// </summary>
        public static double UniqueStart(double now, double last)
        {
            // Two starts may see the same clock value; each start is at least one second after the last.
            return Math.Floor(Math.Max(now, last + 1));
        }

        /// <summary>
        /// Truncates to a whole number in invariant form, so a start from UniqueStart maps to one
        /// id.
        /// </summary>
        public static string IdOf(double start)
        {
            return ((long)start).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The interval is at least 0.05 h, or 180 s. A nextAt that is unset, or more than one
        /// interval plus 60 s ahead, restarts the schedule at now. With 6 h, now 1000 and nextAt
        /// 23000, the limit is 22660, so the result is 1000.
        /// </summary>
        public static double InitialNext(double nextAt, double now, CampNumbers n)
        {
            double interval = Math.Max(0.05, n.IntervalHours) * 3600;
            return nextAt <= 0 || nextAt > now + interval + 60 ? now : nextAt;
        }

        /// <summary>
        /// The checks run in a fixed order, and only the first failure goes into reason. A negative
        /// MaxActive is treated as 0, which blocks every start.
        /// </summary>
        public static bool ShouldStart(double now, CampState state, CampNumbers n, bool modEnabled,
            double serverStartedAt, int playersOnSurface, out string reason)
        {
            reason = null;
            if (!modEnabled) { reason = "отступники выключены (General.Enabled = false)"; return false; }
            if (!n.Enabled) { reason = "расписание выключено (Camps.Enabled = false)"; return false; }
            int active = state.Camps.Count;
            if (active >= Math.Max(0, n.MaxActive))
            { reason = "лагерей " + active + " — предел Camps.MaxActive " + n.MaxActive; return false; }
            // The first camp waits for FirstDelayMinutes after server start, even when NextAt is
            // earlier.
            double first = serverStartedAt + Math.Max(0, n.FirstDelayMinutes) * 60;
            double due = Math.Max(state.NextAt, first);
            if (now < due) { reason = "следующий через " + Minutes(due - now); return false; }
            if (playersOnSurface <= 0) { reason = "ждёт игрока на поверхности мира"; return false; }
            return true;
        }

        /// <summary>
        /// Under 120 minutes the value is rounded up to whole minutes, so 90 s becomes "2 мин".
        /// Longer spans are shown in hours with one decimal, so 9000 s becomes "2.5 ч". Negative
        /// input counts as 0.
        /// </summary>
        public static string Minutes(double seconds)
        {
            double minutes = Math.Max(0, seconds) / 60;
            return minutes < 120 ? Math.Ceiling(minutes).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " мин"
                                 : (minutes / 60).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " ч";
        }

        /// <summary>
        /// Returns total + 1 slots, with the leader first.
        /// </summary>
        public static List<GarrisonSlot> Garrison(Random rng, CampNumbers n)
        {
            int min = Math.Max(1, Math.Min(n.GarrisonMin, MaxGarrison));
            int max = Math.Max(min, Math.Min(n.GarrisonMax, MaxGarrison));
            // Both bounds are held to 1–10 before the draw, and Next's upper bound is exclusive,
            // hence the + 1.
            int total = rng.Next(min, max + 1);
            // About a third melee and a third archers, with the rest left as None. A total of 5
            // gives 2, 2 and 1; a total of 4 gives 1, 1 and 2.
            int warriors = (total + 1) / 3;
            int archers = (total + 1) / 3;
            var fighters = new List<RenegadeRole>();
            for (int i = 0; i < total; i++) fighters.Add(i < warriors ? RenegadeRole.Melee : i < warriors + archers ? RenegadeRole.Archer : RenegadeRole.None);
            // Fisher–Yates shuffle, so the roles come in random order.
            for (int i = fighters.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); var t = fighters[i]; fighters[i] = fighters[j]; fighters[j] = t; }
            // Stars are clamped to 0–2, then raised by one to make a level.
            int leaderLevel = Stars(n.LeaderStars) + 1;
            int memberLevel = Stars(n.MemberStars) + 1;
            // (RenegadeRole)rng.Next(3) picks one of the enum values 0, 1 or 2 for the leader.
            var slots = new List<GarrisonSlot> { new GarrisonSlot { Leader = true, Role = (RenegadeRole)rng.Next(3), Level = leaderLevel } };
            slots.AddRange(fighters.Select(r => new GarrisonSlot { Role = r, Level = memberLevel }));
            return slots;
        }

        /// <summary>
        /// Starts from the plain garrison, then turns some members into mages only when the tier
        /// allows mages.
        /// </summary>
        public static List<GarrisonSlot> Garrison(Random rng, CampNumbers n, int tier, bool forceMage = false)
        {
            var slots = Garrison(rng, n);
            if (!RenegadeStaffs.TierHasMages(tier)) return slots;
            // forceMage raises the requested count to at least one.
            int count = MagePlanner.Clamp(n.Mages);
            if (forceMage) count = Math.Max(1, count);
            var fighters = slots.Where(s => !s.Leader).ToList();
            // None-role fighters are shuffled and placed before the shuffled melee and archers, so
            // mages replace them first. The count is capped by the number of candidates.
            var candidates = Shuffled(fighters.Where(s => s.Role == RenegadeRole.None).ToList(), rng);
            candidates.AddRange(Shuffled(fighters.Where(s => s.Role != RenegadeRole.None).ToList(), rng));
            var schools = MagePlanner.Schools(Math.Min(count, candidates.Count), rng, true);
            for (int i = 0; i < schools.Count; i++) { candidates[i].Role = RenegadeRole.Mage; candidates[i].School = schools[i]; }
            var leader = slots.FirstOrDefault(s => s.Leader);
            // forceMage also makes the leader a mage. Otherwise it is a roll at LeaderMageChance.
            if (leader != null && (forceMage || MagePlanner.Roll(rng, n.LeaderMageChance)))
            { leader.Role = RenegadeRole.Mage; leader.School = MagePlanner.Attack(rng); }
            return slots;
        }

        /// <summary>
        /// Shuffles in place and returns the same list.
        /// </summary>
        static List<GarrisonSlot> Shuffled(List<GarrisonSlot> list, Random rng)
        { for (int i = list.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); var t = list[i]; list[i] = list[j]; list[j] = t; } return list; }

        /// <summary>
        /// A null sequence gives an empty roster.
        /// </summary>
        public static MageRoster Mages(IEnumerable<GarrisonSlot> slots)
        {
            var roster = new MageRoster();
            foreach (var slot in slots ?? Enumerable.Empty<GarrisonSlot>()) roster.Add(slot.Leader, slot.Role, slot.School);
            return roster;
        }

        static int Stars(int stars) { return Math.Max(0, Math.Min(stars, 2)); }

        /// <summary>
        /// A table maximum of 0 or less gives no tokens. Otherwise the draw is inclusive of both
        /// ends.
        /// </summary>
        public static int ChestTokens(TokenTable table, int tier, Random rng)
        {
            int min = table.Min(tier), max = table.Max(tier);
            return max > 0 ? rng.Next(min, max + 1) : 0;
        }

        // The camp's once-a-pass decision: keep it standing, clear it now, or remove it.
        public static CampStep Step(Camp camp, double now, int alive, bool playersNear, CampNumbers n)
        {
            // A camp whose garrison is all dead is cleared only when Killed is above 0 and Lost is
            // 0. Otherwise it is removed, or it waits while players are near.
            if (!camp.Cleared && alive <= 0)
            {
                if (camp.Killed > 0 && camp.Lost == 0) return CampStep.Clear;
                if (!playersNear) return CampStep.Remove;
                return CampStep.WaitPlayers;
            }
            // A cleared camp lasts through its cleanup window; otherwise it lasts until it expires.
            double until = camp.Cleared ? camp.ClearedAt + Math.Max(0, n.CleanupMinutes) * 60 : camp.ExpiresAt;
            // For example, a camp cleared at 1000 with CleanupMinutes 30 stays until 2800.
            if (now < until) return CampStep.Keep;
            // Never removed while players are near.
            return playersNear ? CampStep.WaitPlayers : CampStep.Remove;
        }

        // --- A 64 m grid that keeps camps apart ---

        public static CampZone ZoneOf(double x, double z)
        {
            // The +32 shift centres zone (0, 0) on the origin: x from -32 up to 32 falls in zone
            // 0, and x = 40 gives Floor(72 / 64) = 1.
            return new CampZone((int)Math.Floor((x + 32) / ZoneSize), (int)Math.Floor((z + 32) / ZoneSize));
        }

        /// <summary>
        /// Covers the zones of the bounding square, plus one ring around them. A camp at the origin
        /// with radius 12 has lo = hi = (0, 0), so 9 zones from (-1, -1) to (1, 1), sorted by X,
        /// then Y.
        /// </summary>
        public static List<CampZone> BusyZones(double x, double z, double radius)
        {
            var set = new HashSet<CampZone>();
            var lo = ZoneOf(x - radius, z - radius);
            var hi = ZoneOf(x + radius, z + radius);
            for (int gx = lo.X - 1; gx <= hi.X + 1; gx++)
                for (int gy = lo.Y - 1; gy <= hi.Y + 1; gy++)
                    set.Add(new CampZone(gx, gy));
            return set.OrderBy(c => c.X).ThenBy(c => c.Y).ToList();
        }

        /// <summary>
        /// Writes each distinct zone once, sorted, as "X Y" with a newline after it.
        /// </summary>
        public static string BusyText(IEnumerable<CampZone> zones)
        {
            return string.Concat(zones.Distinct().OrderBy(z => z.X).ThenBy(z => z.Y).Select(z => z.ToString() + "\n"));
        }

        public static List<CampZone> ParseZones(string text)
        {
            var list = new List<CampZone>();
            // Null text gives an empty list. Lines without two trailing integers are skipped.
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var parts = raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                int gx, gz;
                // The last two numbers on a line are the zone, so a label in front is ignored.
                if (parts.Length >= 2 && int.TryParse(parts[parts.Length - 2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out gx)
                    && int.TryParse(parts[parts.Length - 1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out gz))
                {
                    var z = new CampZone(gx, gz);
                    // Duplicates are dropped, and the first appearance keeps its place.
                    if (!list.Contains(z)) list.Add(z);
                }
            }
            return list;
        }

        /// <summary>
        /// Compares by the larger of the X and Y gaps, so distance 0 matches only the same zone and
        /// distance 1 also matches the eight around it. An empty busy set never matches.
        /// </summary>
        public static bool NearZones(CampZone zone, IEnumerable<CampZone> busy, int distance)
        {
            return busy.Any(b => Math.Abs(b.X - zone.X) <= distance && Math.Abs(b.Y - zone.Y) <= distance);
        }

        /// <summary>
        /// For example, camp "1234" gives "camp:1234" for n of 1 or less, and "camp:1234/2" for n =
        /// 2.
        /// </summary>
        public static string RewardReason(string campId, int n)
        {
            return "camp:" + campId + (n > 1 ? "/" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        }

        /// <summary>
        /// Splits on commas, semicolons and whitespace, and drops empty entries. Null gives an
        /// empty array.
        /// </summary>
        public static string[] Pool(string text)
        {
            return (text ?? "").Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    // The world view the camp site finder needs, given as delegates.
    public sealed class CampSiteWorld
    {
        /// <summary>
        /// Each delegate takes x and z world coordinates.
        /// </summary>
        readonly Func<float, float, string> _biome;
        readonly Func<float, float, float> _height;
        readonly Func<float, float, string> _hard;

        /// <summary>
        /// Biome and height are required. Hard is optional.
        /// </summary>
        public CampSiteWorld(Func<float, float, string> biome, Func<float, float, float> height,
                             float waterLevel, Func<float, float, string> hard = null)
        {
            if (biome == null) throw new ArgumentNullException("biome");
            if (height == null) throw new ArgumentNullException("height");
            _biome = biome; _height = height; _hard = hard;
            WaterLevel = waterLevel;
        }

        public float WaterLevel { get; }
        // Biome and height reads are counted.
        public long Samples { get; private set; }
        /// <summary>
        /// A null biome from the delegate becomes an empty string.
        /// </summary>
        public string Biome(float x, float z) { Samples++; return _biome(x, z) ?? ""; }
        public float Height(float x, float z) { Samples++; return _height(x, z); }
        /// <summary>
        /// Hard reads are not counted in Samples, and give null when no delegate was given.
        /// </summary>
        public string Hard(float x, float z) { return _hard != null ? _hard(x, z) : null; }
    }

    public sealed class CampSiteCenter { public float X, Z; public string Name = ""; public string Biome = ""; }

    public sealed class CampSiteSettings
    {
        public int ForcedTier;
        public float MinDistance = 400f, MaxDistance = 1200f, Widen = 2f;
        public float MaxRelief = 3f, MaxReliefRelaxed = 6f;
        public int OpenTier = 1, MaxBiomeTier = 7;
        public int RingPoints = 300, WidePoints = 300, RelaxedPoints = 200;
        public float NudgeNear = 30f, NudgeFar = 60f;
        public int NudgeDirections = 4;
        public float Radius = 12f, Step = 3f, WaterMargin = 1.5f;
        public int KeepSlopes = 300;
        public bool OneBiome = true, CheckRelief = true;
    }

    public sealed class CampSiteStage
    {
        public double Min, Max;
        public float Relief;
        public int Points, Drawn;
        public readonly Dictionary<string, int> Reasons = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Recomputed from Reasons on every read, so it always matches the per-reason counts.
        /// </summary>
        public int Rejected { get { return Reasons.Values.Sum(); } }
        public int Checks, Nudges, Retests;
        public string Name = "";
    }
}
