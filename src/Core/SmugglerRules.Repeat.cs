/*
 * Holds the smuggler's settings and the pure rules for a visit: how much black metal is taken and
 * for how many coins, why a squad hire is refused, and where the ship may anchor. SmugglerNumbers
 * carries the settings into SmugglerDeals and into MercRules. SmugglerSite checks one spot at a
 * time: depth, then a nearby shore, then depth under the hull. It also summarises rejections as
 * reason counts for the status line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renegades.Core
{
    // The smuggler's numbers. Nothing here reads the config, which keeps the deals a test subject.
    public sealed class SmugglerNumbers
    {
        public int MetalPerVisit;               // 0 = all of it; otherwise only that much, the rest waits
        public bool SmugglerEnabled = true;
        public double EverySeconds = 86400d;
        public double StaySeconds = 7200d;
        public int MetalPrice = 1;              // монеты за один чёрный металл
        public float TradeDistance = 12f;
        // Mercenaries are hired at the smuggler too.
        public bool MercsEnabled = true;        // off: nobody is hired
        public int TokenCost = 1;               // how many tokens one hire costs
        /// <summary>
        /// The defaults are cloned, so changing one instance's prices leaves the shared default
        /// array untouched.
        /// </summary>
        public int[] SquadPrices = (int[])MercRules.DefaultPrices.Clone();
        public double ServiceSeconds = 1800d;   // how long a hired squad serves
        public int MaxSquads = 5;               // squads fielded at once, for everyone
        public float CatchUpMeters = 100f;
        public double CatchUpSeconds = 5d;
        public double OfflineGraceSeconds = 120d;
    }

    // What one smuggler visit pays and charges — pure, so the keeper and a test share the rules.
    public static class SmugglerDeals
    {
        public const string MetalPrefab = "BlackMetal";

        // How much of the `offered` stock this visit takes: all of it, or up to the per-visit cap
        // minus what was already taken.
        public static int MetalTaken(int offered, int already, SmugglerNumbers n)
        {
            if (offered <= 0) return 0;
            if (n.MetalPerVisit <= 0) return offered;
            // For example, with a cap of 50, 30 already taken and 40 offered, 20 are taken. Once
            // the cap is used up the result is 0.
            return Math.Max(0, Math.Min(offered, n.MetalPerVisit - Math.Max(0, already)));
        }

        public static long CoinsForMetal(int metal, SmugglerNumbers n)
            => (long)Math.Max(0, metal) * Math.Max(0, n.MetalPrice);

        public static int CoinsFor(SquadKind kind, SmugglerNumbers n) => n.SquadPrices[(int)kind];

        // Why one hiring is refused; null when it may be paid for.
        public static string? HireRefusal(SquadKind kind, int openTier, bool hasSquad, int squads,
            float distance, long coins, SmugglerNumbers n)
        {
            // Checks run in a fixed order and the first failure is reported, so a player who is
            // too far away hears that before the coin shortfall.
            if (!n.MercsEnabled) return "наём выключен";
            if (distance > n.TradeDistance) return "подойдите к контрабандисту ближе";
            if (hasSquad) return "у вас уже есть отряд";
            if (!MercRules.Available(kind, openTier)) return "маги нанимаются только на тирах 6–8";
            if (squads >= n.MaxSquads) return "все отряды разобраны, приходите позже";
            long need = CoinsFor(kind, n);
            // A negative balance is shown as 0.
            if (coins < need) return $"не хватает монет: нужно {need}, на счету {Math.Max(0L, coins)}";
            return null;
        }
    }

    // -------------------------------------------------------------------------------------------
    // Where the ship stands: water deep enough but not too deep, land near enough to face, and
    // water enough under the hull.
    //
    // Rejections are COUNTED by reason so the log can say what was wrong with the shore.
    // -------------------------------------------------------------------------------------------
    public static class SmugglerSite
    {
        public const float RingMin = 300f;
        public const float RingMax = 1500f;

        public const float MinDepth = 3f;        // enough that the hull wades in instead of sitting on sand
        public const float MaxDepth = 10f;
        public const float HullDepth = 2.5f;     // the depth the hull check asks for
        public const float ShoreDistance = 60f;
        public const float ShoreStep = 20f;      // distance between the shore probes
        public const float ShoreRise = 0.5f;     // a probe counts as land from this far above the surface
        public const int Directions = 16;
        public const int TriesPerTick = 40;      // probes per world tick
        public const int MaxTicks = 30;
        public const float HereDistance = 30f;

        // `height(x,z)` is the ground height. The answer is the reason a spot is no good, or
        // null when it will do.
        public static string? Check(Func<float, float, float> height, float x, float z, float water, out float yaw)
        {
            yaw = 0f;
            // For example, water at 30 over ground at 25 gives a depth of 5, which is within 3 to
            // 10.
            float depth = water - height(x, z);
            if (depth <= 0f) return "суша";
            if (depth < MinDepth) return "мелко";
            if (depth > MaxDepth) return "глубоко";
            if (!Shore(height, x, z, water, out var sx, out var sz))
                return "берег далеко";
            // The heading is a quarter turn from the bearing to the shore point found, and it is
            // kept below 360.
            yaw = PirateRoute.Yaw(sx - x, sz - z) + 90f;
            if (yaw >= 360f) yaw -= 360f;
            // The hull check runs last, after the yaw is known, because it needs that heading.
            return PiratePlanner.WaterCheck(height, x, z, yaw, water, HullDepth) == null ? null : "мелко под корпусом";
        }

        // Nearest land around a spot: Directions probes on each ring, every ShoreStep out to
        // ShoreDistance. False when nothing is found.
        public static bool Shore(Func<float, float, float> height, float x, float z, float water,
            out float shoreX, out float shoreZ)
        {
            // Rings are probed at 20, 40 and 60; the 0.01 keeps the last ring from being lost to
            // float rounding. On each ring, 16 directions are probed 22.5 degrees apart, starting
            // along +z. The first probe that stands at least ShoreRise above the water wins, so a
            // nearer ring always beats a farther one.
            for (float d = ShoreStep; d <= ShoreDistance + 0.01f; d += ShoreStep)
                for (int i = 0; i < Directions; i++)
                {
                    double a = 2d * Math.PI * i / Directions;
                    float px = x + (float)(d * Math.Sin(a));
                    float pz = z + (float)(d * Math.Cos(a));
                    if (height(px, pz) >= water + ShoreRise) { shoreX = px; shoreZ = pz; return true; }
                }
            // On failure the out coordinates are set to the spot itself.
            shoreX = x;
            shoreZ = z;
            return false;
        }

        // The rejection map turned into the one line admin status prints —
        // highest count first, the reason as the tie-break so the same snapshot always reads the same.
        public static string Reasons(IDictionary<string, int> reasons)
        {
            var parts = new List<KeyValuePair<string, int>>(reasons);
            // For example, {shallow 5, land 5, deep 2} prints the two 5s in ordinal order of their
            // reason, with deep 2 last.
            parts.Sort((a, b) => b.Value != a.Value ? b.Value.CompareTo(a.Value) : string.CompareOrdinal(a.Key, b.Key));
            var left = new List<string>();
            foreach (var kv in parts) left.Add(kv.Key + " " + kv.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", left);
        }
    }
}
