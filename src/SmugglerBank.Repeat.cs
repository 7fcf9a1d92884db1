/*
 * Finds an external bank type by name through reflection, once, and wraps its account, balance,
 * deposit and spend calls for smuggler trade. Closed reports why trade is unavailable and logs
 * each distinct reason once. It covers the type or any of its four methods being missing, and its
 * Ready property being false. Id, Balance, Deposit and TrySpend invoke the cached methods
 * directly, so they should be called only after Closed has returned null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Renegades
{
    // Счёт монет для торговли с контрабандистом — через банк Tame Lab,
    // найденный отражением (TameLab.BankApi).
    internal static class SmugglerBank
    {
        private static bool _looked;
        private static PropertyInfo _ready;
        private static MethodInfo _accountId, _balance, _deposit, _spend;
        private static readonly HashSet<string> Logged = new HashSet<string>(StringComparer.Ordinal);

        private static void Look()
        {
            if (_looked) return;
            // _looked is set before the lookups, so a missing type is searched for only once.
            _looked = true;

            Type bank = AccessTools.TypeByName("TameLab.BankApi");
            if (bank == null) return;

            PropertyInfo ready = AccessTools.Property(bank, "Ready");
            _accountId = AccessTools.Method(bank, "AccountId", new[] { typeof(ZNetPeer) });
            _balance = AccessTools.Method(bank, "Balance", new[] { typeof(string) });
            _deposit = AccessTools.Method(bank, "Deposit", new[] { typeof(string), typeof(string), typeof(long) });
            _spend = AccessTools.Method(bank, "TrySpend", new[] { typeof(string), typeof(long) });
            // Банк считается найденным, только когда есть все четыре метода.
            if (_accountId != null && _balance != null && _deposit != null && _spend != null)
                _ready = ready;
        }

        // Причина, по которой торговля закрыта, или null, если счёт доступен.
        internal static string Closed()
        {
            Look();
            string reason = _ready == null ? "на сервере нет Tame Lab 0.9.1+ (TameLab.BankApi)"
                : !(bool)_ready.GetValue(null) ? "счета Tame Lab не загружены (мир ещё запускается, Stable.Enabled = false или файл счетов повреждён — см. журнал Лавки)"
                : null;
            if (reason != null && Logged.Add(reason))
                Plugin.Log.LogWarning($"Отступники: контрабандист — торговля закрыта, счёт монет недоступен: {reason}.");
            return reason;
        }

        /// <summary>
        /// A null peer gives an empty id, and so does a result that is not a string.
        /// </summary>
        internal static string Id(ZNetPeer peer) => peer != null ? _accountId.Invoke(null, new object[] { peer }) as string ?? "" : "";

        /// <summary>
        /// Static methods are invoked with a null target; the boxed result is unboxed to the
        /// expected type.
        /// </summary>
        internal static long Balance(string id) => (long)_balance.Invoke(null, new object[] { id });

        internal static bool Deposit(string id, string name, long coins) => (bool)_deposit.Invoke(null, new object[] { id, name, coins });

        internal static bool TrySpend(string id, long coins) => (bool)_spend.Invoke(null, new object[] { id, coins });
    }
}
