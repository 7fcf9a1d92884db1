using System;

namespace Renegades.Core
{
    // One row of the bow ladder, by tier: the bow and the arrow a renegade of that tier uses.
    public sealed class RenegadeBow
    {
        public int Tier;
        /// <summary>
        /// Derived from the tier: tier 3 gives "Elralix_RenegadeBow_T3".
        /// </summary>
        public string Prefab => RenegadeBows.PrefabName(Tier);
        public string Base = "";  // the vanilla weapon copied
        public string Arrow = ""; // the arrow it shoots
    }

    // The renegade's own bows, one per tier, each a copy of a vanilla weapon.
    public static class RenegadeBows
    {
        public const string PrefabPrefix = "Elralix_RenegadeBow_T";
        public const string FallbackArrow = "ArrowWood";
        // How far a renegade's bow carries, as a setting: the default and its bounds.
        public const float DefaultRange = 50f;
        public const float MinRange = 10f;
        public const float MaxRange = 80f;
        // How much further than the bow a renegade sees.
        public const float ViewMargin = 10f;
        public const float AiAttackRangeMin = 0f;
        public const float AiAttackInterval = 3.5f;
        public const float AiAttackMaxAngle = 15f;
        public const float MinProjectileVelocity = 50f;
        public const float VelocitySpread = 0.9f;
        public const float Accuracy = 2f;
        public const float MaxAimElevationDegrees = 20f;

        /// <summary>
        /// The row for tier t must sit at index t - 1, because Get indexes by position. Tiers 4 and
        /// 5 share a base bow and differ only in arrow.
        /// </summary>
        public static readonly RenegadeBow[] All = new RenegadeBow[]
        {
            new RenegadeBow{ Tier = 1, Base = "Bow",           Arrow = "ArrowWood" },
            new RenegadeBow{ Tier = 2, Base = "BowFineWood",   Arrow = "ArrowBronze" },
            new RenegadeBow{ Tier = 3, Base = "BowHuntsman",   Arrow = "ArrowIron" },
            new RenegadeBow{ Tier = 4, Base = "BowDraugrFang", Arrow = "ArrowObsidian" },
            new RenegadeBow{ Tier = 5, Base = "BowDraugrFang", Arrow = "ArrowNeedle" },
            new RenegadeBow{ Tier = 6, Base = "BowSpineSnap",  Arrow = "ArrowCarapace" },
            new RenegadeBow{ Tier = 7, Base = "BowAshlands",   Arrow = "ArrowCharred" },
            new RenegadeBow{ Tier = 8, Base = "BowGold",       Arrow = "ArrowBloodGold" },
        };

        // The prefab name of a tier's renegade bow.
        public static string PrefabName(int tier)
        {
            return PrefabPrefix + tier.ToString();
        }

        // The ladder row for a tier, or null outside 1–8.
        public static RenegadeBow Get(int tier)
        {
            return tier < 1 || tier > All.Length ? null : All[tier - 1];
        }

        // The tier a prefab name belongs to, or 0 when the name is not one of ours.
        public static int TierOf(string prefab)
        {
            if (prefab == null || !prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal)) return 0;
            int tier;
            // The round trip through PrefabName rejects forms int.TryParse would accept: "…T03"
            // parses as 3, but the name for 3 is "…T3", so the result is 0.
            return int.TryParse(prefab.Substring(PrefabPrefix.Length), out tier) && Get(tier) != null && PrefabName(tier) == prefab ? tier : 0;
        }

        // The projectile speed a renegade's shot is launched at: the bow's own, floored at MinProjectileVelocity.
        public static float Velocity(float baseVelocity)
        {
            // A base speed of 40 is launched at 50; 65 stays 65.
            return Math.Max(MinProjectileVelocity, baseVelocity);
        }

        /// <summary>
        /// The range the bow is armed with, clamped to the table's bounds; NaN
        /// and infinities read as the default.
        /// </summary>
        public static float Range(float setting)
            => float.IsNaN(setting) || float.IsInfinity(setting) ? RenegadeBows.DefaultRange
                : Math.Min(MaxRange, Math.Max(MinRange, setting));

        /// <summary>
        /// The sight for a bow of that range: the base sight or the range plus a
        /// margin, whichever is longer.
        /// </summary>
        public static float ViewRange(float baseView, float range)
            => Math.Max(baseView, Range(range) + ViewMargin);

        /// <summary>
        /// The call-for-help radius for a bow of that range: the base radius or
        /// the range, whichever is longer.
        /// </summary>
        public static float AlertRange(float baseAlert, float range)
            => Math.Max(baseAlert, Range(range));

        /// <summary>
        /// The launch elevation that reaches a target at that horizontal distance and height:
        /// vp² − g(g·x² + 2·y·vp²) ≥ 0, then atan((vp² − √disc) / (g·x)).
        /// False when there is no shot or it is steeper than MaxAimElevationDegrees.
        /// </summary>
        public static bool AimElevation(float horizontal, float height, float speed, float gravity, out float radians)
        {
            radians = 0f;
            // The negated comparisons also reject NaN. A horizontal distance of at least 0.01
            // keeps the division further down away from zero.
            if (!(horizontal > 0.01f) || !(speed > 0f) || !(gravity > 0f) || float.IsNaN(height) || float.IsInfinity(height) ||
                float.IsInfinity(horizontal) || float.IsInfinity(speed) || float.IsInfinity(gravity)) return false;
            // Computed in double because speed to the fourth power overflows float precision
            // quickly.
            double speedSquared = (double)speed * speed;
            double discriminant = speedSquared * speedSquared - gravity * ((double)gravity * horizontal * horizontal + 2d * height * speedSquared);
            if (discriminant < 0d) return false;
            // Taking the minus root gives the flatter of the two arcs. For speed 50, g 10, x 100
            // and y 0: disc = 6,250,000 − 1,000,000 = 5,250,000, √ ≈ 2291.3, and atan(0.2087) ≈
            // 0.206 rad (≈ 11.8°).
            double angle = Math.Atan((speedSquared - Math.Sqrt(discriminant)) / ((double)gravity * horizontal));
            if (angle > MaxAimElevationDegrees * Math.PI / 180d || angle < -Math.PI / 2d) return false;
            radians = (float)angle;
            return true;
        }

        /// <summary>
        /// The vertical drop of the launch line over that distance.
        /// </summary>
        public static float Drop(float distance, float speed, float gravity)
        {
            // Zero or NaN speed gives no drop. For distance 50, speed 50 and g 9.81: t = 1 s and
            // drop ≈ 4.9.
            return !(speed > 0f) ? 0f : 0.5f * gravity * (distance / speed) * (distance / speed);
        }
    }
}
