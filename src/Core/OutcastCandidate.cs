/*
 * Data holders for the outcast hunt: reward candidates with slot, school and reward id, kit
 * entries as ParseKit returns them, and the hunt settings with their defaults.
 */
namespace Renegades.Core
{
    public sealed class OutcastCandidate
    {
        public OutcastSlot Slot;
        public int Variant;
        public MageSchool School;
        public string RewardId = "";
        public string Prefab = "";
        /// <summary>
        /// FormatKit leaves a quality of 1 out of the kit text.
        /// </summary>
        public int Quality = 1;
    }

    public sealed class OutcastKitItem
    {
        public int Variant;
        public string Prefab = "";
        public int Quality = 1;
    }

    // Действующие настройки с дефолтами
    public sealed class OutcastNumbers
    {
        public bool Enabled = true;
        public float IntervalHours = 24f;
        public float FirstDelayMinutes = 60f;
        public float LifetimeHours = 3f;
        public int Mages = 1;
        public float MageChance = 0.3f;
    }
}
