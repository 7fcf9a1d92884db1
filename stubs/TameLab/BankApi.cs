// Stand-in for the Tame Lab mod's coin bank (TameLab.BankApi), which the plug-in finds by reflection: accounts by player host.
using System.Collections.Generic;

namespace TameLab
{
    public static class BankApi
    {
        private static readonly Dictionary<string, long> s_accounts = new Dictionary<string, long>();

        public static bool Ready { get; set; } = true;

        public static string AccountId(ZNetPeer peer) => peer?.m_socket?.GetHostName() ?? "";

        public static long Balance(string id) => s_accounts.TryGetValue(id, out long coins) ? coins : 0L;

        public static bool Deposit(string id, string name, long coins)
        {
            if (string.IsNullOrEmpty(id) || coins < 0) return false;
            s_accounts[id] = Balance(id) + coins;
            return true;
        }

        public static bool TrySpend(string id, long coins)
        {
            if (coins < 0 || Balance(id) < coins) return false;
            s_accounts[id] = Balance(id) - coins;
            return true;
        }
    }
}
