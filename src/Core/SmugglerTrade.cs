using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    // The trade's wire protocol and the texts the player reads at the ship. The bargains are decided and counted on the server; these are the checks and the
    // wording both sides share.
    public static class SmugglerTrade
    {
        /// <summary>
        /// Wire values; both sides must agree on 1, 2 and 3.
        /// </summary>
        public const int Hire = 1;
        public const int State = 2;
        public const int Sell = 3;
        public const int SellStack = 30;
        public const int MaxSell = 9999;
        /// <summary>
        /// Negative sentinels for the coin balance; Have shows any negative other than Closed as
        /// not yet known.
        /// </summary>
        public const long Closed = -1L;
        public const long Unknown = -2L;
        public const double AskSeconds = 1.0;
        /// <summary>
        /// Kept above AskSeconds: a client locked for less could send an ask that the host's gate
        /// refuses.
        /// </summary>
        public const double LockSeconds = 1.1;
        public const float WaitSeconds = 5f;
        public const double StateRetrySeconds = 1.5;
        public const int StateTries = 3;
        public const float CloseMargin = 3f;
        public const string Title = "Контрабандист";
        public const string HoverUse = "Торговать";
        public const string CloseButton = "Закрыть (Esc)";
        public const string HireClosed = "Наём отрядов закрыт.";
        public const string Waiting = "Контрабандист считает…";
        public const string NoAnswer = "Контрабандист не отвечает.";
        public const string TooFast = "Не так быстро.";
        public const string NoTrader = "Контрабандиста здесь нет.";
        public const string NoSuchDeal = "Такой сделки нет.";
        public const string Failed = "Сделка не состоялась.";
        public const string BankClosed = "Торговля закрыта: счёт монет недоступен.";
        public const string NotCharged = "монеты со счёта списать не удалось, наём не состоялся";
        public const string TooFar = "Подойдите к контрабандисту ближе.";
        public const string NotPaid = "Счёт монет не сохранён: сделка не состоялась, металл при вас.";
        public const string NoMetal = "У вас нет чёрного металла.";
        public const string StateLoading = "состояние ещё загружается, повторите через несколько секунд";

        // What the host may be asked for at all: a sellable amount, one of the three hire kinds, or the state.
        public static bool ValidAsk(int kind, int arg)
        {
            switch (kind)
            {
                case Sell: return arg >= 1 && arg <= MaxSell;
                // The hire argument is the squad kind, 0..2.
                case Hire: return arg >= 0 && arg < MercRules.Kinds;
                // State carries argument 0; any other kind is invalid.
                default: return kind == State && arg == 0;
            }
        }

        // An answer to a sell or a hire matches the ask exactly, and grants no more than was asked: up to the amount for a sell, at most one squad for a hire.
        public static bool ValidAnswer(int askedKind, int askedArg, int kind, int arg, int granted)
        {
            // Only sells and hires are matched; a state answer never validates here.
            if ((kind == Hire || kind == Sell) && kind == askedKind && arg == askedArg && ValidAsk(kind, arg) && granted >= 0)
                return granted <= (kind == Sell ? arg : 1);
            return false;
        }

        // Whether another state ask is worth sending: the account still unknown, the budget not spent, and no answer in this long.
        public static bool RetryState(long coins, int tries, double askedAt, double now)
        {
            // A clock that went back (now < askedAt) also allows a retry. Asked at 10 with one try
            // made, the next may go at 11.5.
            return coins == Unknown && tries < StateTries && (now < askedAt || now - askedAt >= StateRetrySeconds);
        }

        // What one sell asks for: one stack when at least a stack is held, otherwise nothing; or everything held, up to MaxSell.
        public static int SellAsk(bool all, int metal)
        {
            // 29 held gives 0 and 45 gives 30; "all" with 12000 held gives 9999.
            if (!all) return metal < SellStack ? 0 : SellStack;
            return Math.Max(0, Math.Min(metal, MaxSell));
        }

        // What a sell earned, defensively: never more than granted, never more than held, never negative.
        public static int SellTaken(int granted, int metal) { return Math.Max(0, Math.Min(granted, metal)); }

        public static string HireProblem(int tokens, int tokenCost)
        {
            return tokens < tokenCost ? String.Format("Не хватает жетонов клана: нужно {0}, у вас {1}.", tokenCost, Math.Max(0, tokens)) : null;
        }

        // жетон, жетона, жетонов after a count.
        public static string Tokens(int n)
        {
            // Russian plurals: 11–14 take «жетонов», so 21 → жетон, 22 → жетона, 112 → жетонов.
            int a = Math.Abs(n) % 100, b = a % 10;
            return a >= 11 && a <= 14 ? "жетонов" : b == 1 ? "жетон" : b >= 2 && b <= 4 ? "жетона" : "жетонов";
        }

        // монета, монеты, монет after a count.
        public static string Coins(long n)
        {
            // The remainder is taken before Abs, since Math.Abs(long.MinValue) throws
            // OverflowException.
            long a = Math.Abs(n % 100L), b = a % 10L;
            return a >= 11 && a <= 14 ? "монет" : b == 1 ? "монета" : b >= 2 && b <= 4 ? "монеты" : "монет";
        }

        // Account, tokens and the held metal; an account not known yet shows as «…».
        public static string Have(long coins, int tokens, int metal)
        {
            if (coins == Closed) return BankClosed;
            // Tokens and metal are shown clamped at 0.
            return (coins < 0L ? "На счету: …" : String.Format("На счету: {0} {1}", coins, Coins(coins)))
                + String.Format(", жетонов клана: {0}, чёрного металла: {1}", Math.Max(0, tokens), Math.Max(0, metal));
        }

        public static string MetalHint(int metalPrice)
        {
            return String.Format("Контрабандист скупает чёрный металл: 1 шт. = {0} {1} на счёт", metalPrice, Coins(metalPrice));
        }

        public static string SellStackButton(int metalPrice)
        {
            long coins = 30L * Math.Max(0, metalPrice);
            return String.Format("Продать {0} чёрного металла — {1} {2}", SellStack, coins, Coins(coins));
        }

        public static string SellAllButton(int metal, int metalPrice)
        {
            int amount = SellAsk(true, metal);
            long coins = (long)amount * Math.Max(0, metalPrice);
            // With nothing to sell, no price is shown.
            return amount > 0 ? String.Format("Продать весь металл ({0}) — {1} {2}", amount, coins, Coins(coins)) : "Продать весь металл (0)";
        }

        public static string SquadMembers(SquadKind kind)
        {
            switch (kind)
            {
                case SquadKind.Trio: return "Тройка: щитоносец, берсерк и лучник";
                case SquadKind.Pair: return "Пара: щитоносец и лучник";
                // Covers MageTrio and any other value.
                default: return "Тройка с магом: щитоносец, лучник и маг";
            }
        }

        public static string SquadButton(SquadKind kind, int tokenCost, int price)
        {
            // A zero cost part is left out; with both at zero the squad is free.
            string cost = tokenCost > 0 && price > 0 ? String.Format("{0} {1} и {2} {3}", price, Coins(price), tokenCost, Tokens(tokenCost))
                : tokenCost > 0 ? String.Format("{0} {1}", tokenCost, Tokens(tokenCost))
                : price > 0 ? String.Format("{0} {1}", price, Coins(price))
                : "даром";
            return SquadMembers(kind) + " — " + cost;
        }

        public static string Sold(int offered, int taken, long coins, long balance)
        {
            // Nothing taken means this seller has reached the cap for the stay.
            if (taken <= 0) return "На эту стоянку контрабандист у вас больше не берёт.";
            return String.Format("Продано {0} чёрного металла: +{1} {2}, на счету {3}.", taken, coins, Coins(coins), balance)
                + (taken < offered ? " Больше на эту стоянку не возьмёт." : "");
        }

        // A refusal from the host as a sentence: capital first, a stop at the end.
        public static string Sentence(string reason)
        {
            string text = (reason ?? "").Trim();
            if (text == "") return Failed;
            // The text is non-empty here; only the first character is changed.
            text = char.ToUpperInvariant(text[0]) + text.Substring(1);
            char last = text[text.Length - 1];
            return last != '.' && last != '!' && last != '?' && last != '…' ? text + "." : text;
        }

        public static string Hired(double serviceSeconds)
        {
            return "Отряд ваш на " + CampPlanner.Minutes(serviceSeconds) + ".";
        }

        public static string Hired(double serviceSeconds, int made, int wanted)
        {
            // Fewer fighters than the kind calls for: the count made is reported.
            return made < wanted
                ? String.Format("Отряд ваш на {0}, но бойцов только {1} из {2}.", CampPlanner.Minutes(serviceSeconds), made, wanted)
                : Hired(serviceSeconds);
        }
    }

    // One question in flight to the host.
    public sealed class SmugglerAsk
    {
        public int Kind;
        public int Arg;
        public double At;
    }

    // The client's questions waiting for an answer, each matched to the answer that fits it and dropped after KeepSeconds.
    public sealed class SmugglerAsks
    {
        public const double KeepSeconds = 60.0;

        /// <summary>
        /// Kept in the order asked, so Take and Expire see the oldest first.
        /// </summary>
        readonly List<SmugglerAsk> _list = new List<SmugglerAsk>();
        /// <summary>
        /// The LockSeconds window in Busy applies only after an Add since the last Clear.
        /// </summary>
        bool _asked;
        double _lastAt;

        public int Count { get { return _list.Count; } }

        public void Add(int kind, int arg, double now)
        {
            _list.Add(new SmugglerAsk { Kind = kind, Arg = arg, At = now });
            _asked = true;
            _lastAt = now;
        }

        public SmugglerAsk Take(int kind, int arg, int granted)
        {
            // The first fitting ask wins, so of two identical asks the older is answered.
            for (int i = 0; i < _list.Count; i++)
            {
                SmugglerAsk ask = _list[i];
                if (!SmugglerTrade.ValidAnswer(ask.Kind, ask.Arg, kind, arg, granted)) continue;
                _list.RemoveAt(i);
                return ask;
            }
            return null;
        }

        // The asks too old to wait for, or stamped in the future, in the order they were made.
        public List<SmugglerAsk> Expire(double now)
        {
            List<SmugglerAsk> expired = null;
            // Walked backwards so RemoveAt cannot skip an entry; Insert(0) restores the asking
            // order.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                SmugglerAsk ask = _list[i];
                // An ask stamped in the future (now < At) expires as well.
                if (now >= ask.At && now - ask.At < KeepSeconds) continue;
                if (expired == null) expired = new List<SmugglerAsk>();
                expired.Insert(0, ask);
                _list.RemoveAt(i);
            }
            // Never null: empty when nothing expired.
            return expired ?? new List<SmugglerAsk>();
        }

        public bool Waiting(double now)
        {
            foreach (SmugglerAsk ask in _list)
                if (now >= ask.At && now - ask.At < SmugglerTrade.WaitSeconds) return true;
            return false;
        }

        public bool Busy(double now)
        {
            // Busy while any ask is fresh, or within LockSeconds of the last Add.
            return Waiting(now) || (_asked && now >= _lastAt && now - _lastAt < SmugglerTrade.LockSeconds);
        }

        public void Clear()
        {
            // _lastAt is left as it was; it is ignored until the next Add.
            _list.Clear();
            _asked = false;
        }
    }

    // The host's limit of one ask per player per AskSeconds; old entries are pruned once there are more than PruneAbove.
    public sealed class SmugglerAskGate
    {
        const int PruneAbove = 64;

        readonly Dictionary<long, double> _last = new Dictionary<long, double>();

        public int Count { get { return _last.Count; } }

        public bool Allow(long who, double now)
        {
            double last;
            // A stamp in the future does not block, so a clock that went back cannot lock a player
            // out.
            if (_last.TryGetValue(who, out last) && now >= last && now - last < SmugglerTrade.AskSeconds) return false;
            // Pruned only above 64 entries and only of stale ones, so fresh entries may keep the
            // count above that.
            if (_last.Count > PruneAbove)
            {
                List<long> stale = new List<long>();
                foreach (KeyValuePair<long, double> entry in _last)
                    if (now < entry.Value || now - entry.Value >= SmugglerTrade.AskSeconds) stale.Add(entry.Key);
                foreach (long key in stale) _last.Remove(key);
            }
            // Stamped only on an allowed ask, so refused asks do not extend the wait.
            _last[who] = now;
            return true;
        }
    }
}
