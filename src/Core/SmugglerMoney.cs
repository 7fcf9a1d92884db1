using System;
using System.Linq;

namespace Renegades.Core
{
    // All the smuggler settings at one instant, in one object instead of a dozen parameters on every rule below.
    public sealed class SmugglerNumbers
    {
        /// <summary>
        /// Zero or less means the hold takes any amount (see MetalTaken).
        /// </summary>
        public int MetalPerVisit;
        public bool SmugglerEnabled = true;
        public double EverySeconds = 86400.0;
        public double StaySeconds = 7200.0;
        public int MetalPrice = 1;
        public float TradeDistance = 12f;
        public bool MercsEnabled = true;
        public int TokenCost = 1;
        /// <summary>
        /// Cloned so that editing one instance's prices leaves DefaultPrices and every other
        /// instance untouched.
        /// </summary>
        public int[] SquadPrices = (int[])MercRules.DefaultPrices.Clone();
        public double ServiceSeconds = 1800.0;
        public int MaxSquads = 5;
        public float CatchUpMeters = 100f;
        public double CatchUpSeconds = 5.0;
        public double OfflineGraceSeconds = 120.0;
    }

    // The two bargains of a stay: a hold that buys metal up to a cap, and hired squads paid in coins. Pure decisions - how much metal the ship still takes, whether
    // a hire goes through and why not, what the metal is worth.
    public static class SmugglerDeals
    {
        public const string MetalPrefab = "BlackMetal";

        // The metal the hold would take off these hands, given how much this stay already took off them: what is offered up to the cap, never more.
        public static int MetalTaken(int offered, int already, SmugglerNumbers n)
        {
            if (offered <= 0) return 0;
            // Cap 100, already 70, offered 50 gives 30; already 120 gives 0. A negative "already"
            // counts as 0.
            return n.MetalPerVisit > 0 ? Math.Max(0, Math.Min(offered, n.MetalPerVisit - Math.Max(0, already))) : offered;
        }

        // What the metal is worth in coins: price times amount, non-negative.
        public static long CoinsForMetal(int metal, SmugglerNumbers n) { return (long)Math.Max(0, metal) * Math.Max(0, n.MetalPrice); }

        // What a squad of this kind is paid in coins - always the setting itself.
        public static int CoinsFor(SquadKind kind, SmugglerNumbers n) { return n.SquadPrices[(int)kind]; }

        // Why a hire does not go through: hiring is off, the player is too far, already has a squad, the kind is not on offer at this tier, all squads are taken,
        // or the coins do not cover it. Charging is the caller's business.
        public static string HireRefusal(SquadKind kind, int openTier, bool hasSquad, int squads, float distance, long coins, SmugglerNumbers n)
        {
            // The order decides which single reason the player hears; the coin check comes last
            // and only after every other condition passes.
            if (!n.MercsEnabled) return "наём выключен";
            if (distance > n.TradeDistance) return "подойдите к контрабандисту ближе";
            if (hasSquad) return "у вас уже есть отряд";
            if (!MercRules.Available(kind, openTier)) return "маги нанимаются только на тирах 6–8";
            if (squads >= n.MaxSquads) return "все отряды разобраны, приходите позже";
            long price = CoinsFor(kind, n);
            // null means the hire may go ahead.
            return coins < price ? string.Format("не хватает монет: нужно {0}, на счету {1}", price, Math.Max(0L, coins)) : null;
        }
    }
}
