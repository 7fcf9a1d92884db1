/*
 * Russian player messages and ping texts for the tower. Some are fixed strings; others are built
 * from counts, lock values, chest state or minutes remaining.
 */
using System;
using System.Globalization;
using Elralix.Pings;

namespace Renegades.Core
{
    /// Тексты башни осады: пинги, статус, сообщения игрокам
    public static class TowerTexts
    {
        public const string LeaderFell = "Вожак башни пал.";
        public const string ChestGoes = " Сундук исчезнет вместе с башней.";
        public const string LeavingNow = "Башня отступников рухнет через минуту — спускайтесь.";

        public static string LeaderFellLeft(int left) =>
            "Вожак башни пал. В башне осталось бойцов: " + left + ".";
        public const string ChestLocked = "Сундук заперт, пока жив вожак башни.";
        public const string ChestLockedGarrison = "Сундук заперт, пока жив гарнизон башни.";
        public const string LeaderDownChestOpen =
            "Вожак башни пал. Сундук в основании башни открыт. Сундук исчезнет вместе с башней.";
        public const string GarrisonDownChestOpen =
            "Гарнизон башни перебит. Сундук в основании башни открыт. Сундук исчезнет вместе с башней.";

        /// <summary>
        /// The count is shown only for a garrison lock with fighters left. Any other lock value
        /// gets the leader text.
        /// </summary>
        public static string Locked(int locked, int left) =>
            locked == TowerChest.LockGarrison
                ? left <= 0
                    ? ChestLockedGarrison
                    : "Сундук заперт: в башне осталось бойцов: " + left + "."
                : ChestLocked;

        public static string ChestOpened(string opens) =>
            TowerChest.ByLeader(opens) ? LeaderDownChestOpen : GarrisonDownChestOpen;
        public const string NoPortalHere = "Здесь нельзя ставить портал: идёт осада башни.";
        public const string Gone = "Башня отступников рухнула.";
        public const string PingName = "Осада башни";

        public static string Appeared(bool chest, bool ping) =>
            "Отступники заняли башню." + (ping ? " Она отмечена на карте." : "")
            + (chest ? " В её основании — сундук с добычей. Сундук исчезнет вместе с башней." : "");

        /// <summary>
        /// An open chest takes priority over the garrison count; with neither, the detail is empty.
        /// The {dist} token is passed on to PingChannels.Detail.
        /// </summary>
        public static string PingDetail(int garrisonAlive, bool chestOpen) =>
            PingChannels.Detail(new[] { "{dist}", chestOpen ? "сундук открыт" : garrisonAlive > 0 ? "гарнизон " + garrisonAlive.ToString(CultureInfo.InvariantCulture) : "" });

        /// <summary>
        /// Rounds up with a floor of 1 minute: 1.5 gives 2 and 0.2 gives 1. The 1e-9 keeps a value
        /// a hair over a whole number from rounding up.
        /// </summary>
        public static string Leaving(double minutes) =>
            "Башня отступников рухнет через "
            + Math.Max(1, Math.Ceiling(minutes - 1e-9)).ToString("0", CultureInfo.InvariantCulture)
            + " мин.";
    }
}
