/*
 * Chooses which spoken complaint a resident may voice and phrases it. Due chooses among the needs
 * that were raised, using times the caller supplies for when each was raised and last said. Text
 * turns the chosen remark and its item into the sentence. WardQuiet lets the caller keep residents
 * of one ward from speaking over each other. No state is kept here; the caller keeps the raised
 * and said maps.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    // What a resident says out loud to the player about what stops his work: the hearth
    // goes out for want of fuel, the garden waits for a seed, the beds are full.
    // Everything here is a pure function over the keeper's own records — the same input
    // always says the same thing.
    public static class ResidentTalk
    {
        // Defaults and caps for the remark and ward-gap settings.
        public const float DefaultRemarkMinutes = 10f;
        public const float MaxRemarkMinutes = 240f;
        public const float DefaultWardGapSeconds = 60f;
        public const float MaxWardGapSeconds = 600f;

        // How long a raised need stays fresh enough to be voiced.
        public const float FreshSeconds = 120f;

        // The need a resident may voice now: among those raised within FreshSeconds of
        // `now` and not voiced within `cooldownSeconds`, the one raised earliest. None when
        // nothing is due, which is the normal answer: a resident says nothing.
        public static ResidentRemark Due(IDictionary<ResidentRemark, float>? raised,
            IDictionary<ResidentRemark, float>? said, float now, float cooldownSeconds)
        {
            // A cooldown of zero or less switches remarks off completely, rather than letting them
            // repeat freely.
            if (raised == null || cooldownSeconds <= 0f) return ResidentRemark.None;
            var best = ResidentRemark.None;
            float bestTime = float.PositiveInfinity;
            // First strictly lowest time wins: a tie keeps the smaller enum value
            // because the list is walked in order, so the choice is reproducible.
            foreach (var k in raised.OrderBy(k => (int)k.Key))
            {
                if (k.Key == ResidentRemark.None) continue;
                // A need is skipped when it was raised more than FreshSeconds ago, or carries a
                // time later than now.
                if (now - k.Value > FreshSeconds || k.Value > now) continue;
                if (said != null && said.TryGetValue(k.Key, out var last) && now - last < cooldownSeconds) continue;
                // For example, with now 100 and a cooldown of 600, NoFuel raised at 50 and BedFull
                // raised at 40, BedFull is chosen unless it was said within the last 600 seconds.
                if (k.Value < bestTime) { best = k.Key; bestTime = k.Value; }
            }
            return best;
        }

        // The line itself. `item` is the stock the wire carries and degrades to no item
        // rather than inventing one.
        public static string Text(ResidentRemark remark, string? item)
        {
            switch (remark)
            {
                case ResidentRemark.NoFuel:
                    // An empty item or wood falls back to the wood sentence, so wood is never
                    // named in brackets.
                    return item != null && item.Length > 0 && item != "дрова"
                        ? $"Топливо кончилось ({item}) — положи в лежанку."
                        : "Дрова кончились — положи в лежанку, огонь гаснет.";
                case ResidentRemark.NoSeeds:
                    return item != null && item.Length > 0
                        ? $"Семян нет ({item}) — собираю без пересадки."
                        : "Семян нет — собираю без пересадки.";
                case ResidentRemark.BedFull:
                    return "Лежанка полна — сложил у неё на землю.";
                case ResidentRemark.NoFuelWard:
                    return item != null && item.Length > 0 && item != "дрова"
                        ? $"Топливо кончилось во всех лежанках ({item}) — положи в любую."
                        : "Дрова кончились во всех лежанках — положи в любую, огонь гаснет.";
                case ResidentRemark.BedsFull:
                    return "Все лежанки полны — сложил на землю.";
                case ResidentRemark.WaitSeeds:
                    return item != null && item.Length > 0
                        ? $"Семян нет ({item}) — грядку не трогаю, положи семена в лежанку."
                        : "Семян нет — грядку не трогаю, положи семена в лежанку.";
                default:
                    return "";
            }
        }

        // Two residents of one ward must not speak at once. True when no OTHER speaker
        // from the ward spoke within `gapSeconds` of `now`. `othersSpokeAt` lists the
        // other speakers' last voice times (zero or less for "never") — pure over the
        // caller's own clock, so a test drives it with numbers.
        public static bool WardQuiet(double now, IEnumerable<double>? othersSpokeAt, double gapSeconds)
        {
            if (gapSeconds <= 0d || othersSpokeAt == null) return true;
            foreach (var t in othersSpokeAt)
                if (t > 0d && now - t < gapSeconds && t <= now + 5d) return false;
            return true;
        }
    }
}
