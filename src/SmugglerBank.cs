/*
 * Reaches player coin accounts through a bank API type in another assembly, found and bound by
 * reflection on first use. Look runs once and caches the API's static methods. Closed calls Look
 * and returns why trading is unavailable, or null when it is open, logging each distinct reason
 * once. Id, Balance, Deposit and TrySpend invoke the cached methods directly, so callers check
 * Closed first.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Renegades
{
    // Счета монет игроков — через TameLab.BankApi по отражению. Без Tame Lab или пока счета
    // не загружены торговля у контрабандиста закрыта.
    internal static class SmugglerBank
    {
        /// <summary>
        /// Set before any lookup, so a missing API is not searched for again on later calls.
        /// </summary>
        private static bool _looked;
        private static PropertyInfo _ready;
        private static MethodInfo _accountId;
        private static MethodInfo _balance;
        private static MethodInfo _deposit;
        private static MethodInfo _spend;
        private static readonly HashSet<string> Logged = new HashSet<string>(System.StringComparer.Ordinal);

        private static void Look()
        {
            if (_looked) return;
            _looked = true;
            var api = AccessTools.TypeByName("TameLab.BankApi");
            if (api == null) return;
            var ready = AccessTools.Property(api, "Ready");
            _accountId = AccessTools.Method(api, "AccountId", new[] { typeof(ZNetPeer) });
            _balance = AccessTools.Method(api, "Balance", new[] { typeof(string) });
            _deposit = AccessTools.Method(api, "Deposit", new[] { typeof(string), typeof(string), typeof(long) });
            _spend = AccessTools.Method(api, "TrySpend", new[] { typeof(string), typeof(long) });
            // _ready stays null unless all four methods were found with these exact parameter
            // types, so Closed reports the API as absent when any one differs.
            if (_accountId != null && _balance != null && _deposit != null && _spend != null) _ready = ready;
        }

        internal static string Closed()
        {
            Look();
            // Null _ready means the API is missing or incomplete; otherwise the Ready property is
            // read on every call, so trading opens by itself once accounts load.
            var reason = _ready == null
                ? "на сервере нет Tame Lab 0.9.1+ (TameLab.BankApi)"
                : !(bool)_ready.GetValue(null)
                    ? "счета Tame Lab не загружены (мир ещё запускается, "
                        + "Stable.Enabled = false или файл счетов повреждён — см. журнал Лавки)"
                    : null;
            if (reason != null && Logged.Add(reason)) Plugin.Log.LogWarning(
                "Отступники: контрабандист — торговля закрыта, счёт монет недоступен: " + reason + ".");
            return reason;
        }

        /// <summary>
        /// A null peer and a null account id both yield the empty string.
        /// </summary>
        internal static string Id(ZNetPeer peer) => peer == null ? "" : _accountId.Invoke(null, new object[] { peer }) as string ?? "";

        internal static long Balance(string id) => (long)_balance.Invoke(null, new object[] { id });

        internal static bool Deposit(string id, string name, long coins) =>
            (bool)_deposit.Invoke(null, new object[] { id, name, coins });

        internal static bool TrySpend(string id, long coins) => (bool)_spend.Invoke(null, new object[] { id, coins });
    }
}
