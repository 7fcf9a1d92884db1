/*
 * Client side of ping markers: receives them and shows the text with "{dist}" replaced by the
 * distance from the local player to the marker.
 */
using System.Globalization;
using BepInEx.Logging;
using Elralix.Admin;
using UnityEngine;

namespace Elralix.Pings
{
    public static class PingTextPatch
    {
        public static ManualLogSource Log;
        static bool _ensured;

        public static void Ensure()
        {
            if (_ensured) return;
            _ensured = true;
            AdminChannel.WhenNetwork(rpc => rpc.Register<string, string, Vector3, string>(PingSender.Rpc, OnPing));
        }

        public static string Text(string detail, Vector3 pos, Vector3 from)
            => (detail ?? "").Replace("{dist}", Mathf.RoundToInt(Vector3.Distance(pos, from)).ToString(CultureInfo.InvariantCulture) + " м");

        static void OnPing(long sender, string channel, string name, Vector3 pos, string detail)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            Log?.LogInfo("пинг " + name + ": " + Text(detail, pos, me.transform.position));
        }
    }
}
