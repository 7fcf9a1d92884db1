namespace Renegades.Core
{
    public static class PirateArmor
    {
        public const string HasFields = "HasFields";
        public const string HasWearFields = "HasFieldsWearNTear";
        public const string MaxHealthField = "WearNTear.m_health";

        /// <summary>
        /// -1, which IsArmored reads as no health left.
        /// </summary>
        public const float Health = -1f;

        // both markers and no health left on either field
        public static bool IsArmored(bool hasFields, bool hasWearFields, float maxHealth, float health)
        {
            // All four must hold, so one marker alone or any health above 0 counts as vulnerable.
            return hasFields && hasWearFields && maxHealth <= 0f && health <= 0f;
        }

        // armored is ready; otherwise the server writes and anyone else waits
        public static PirateArmorStep Step(bool armored, bool serverOwns)
        {
            // Once armored it is ready, whoever owns it.
            if (!armored) return serverOwns ? PirateArmorStep.Write : PirateArmorStep.Wait;
            return PirateArmorStep.Ready;
        }

        public static string Describe(bool armored)
        {
            return armored ? "корпус неуязвим" : "корпус уязвим (полей неуязвимости нет)";
        }
    }
}
