/*
 * Client side of ping markers: shows each one received as a marker on the player's map, named by
 * its name and its detail with "{dist}" replaced by the distance from the local player. A channel
 * holds one marker, the next ping taking its place, and a marker leaves the map after Seconds.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Elralix.Admin;
using UnityEngine;

namespace Elralix.Pings
{
    public static class PingTextPatch
    {
        /// <summary>How long a marker stays on the map; a slower repeat blinks.</summary>
        public const float Seconds = 5f;
        public static ManualLogSource Log;
        static bool _ensured;
        static readonly Dictionary<string, (Minimap.PinData Pin, float Until)> Shown = new Dictionary<string, (Minimap.PinData, float)>();

        public static void Ensure()
        {
            if (_ensured) return;
            _ensured = true;
            AdminChannel.WhenNetwork(rpc => rpc.Register<string, string, Vector3, string>(PingSender.Rpc, OnPing));
        }

        public static string Text(string detail, Vector3 pos, Vector3 from)
            => (detail ?? "").Replace("{dist}", Mathf.RoundToInt(Vector3.Distance(pos, from)).ToString(CultureInfo.InvariantCulture) + " м");

        /// <summary>Every frame: markers past their time leave the map.</summary>
        public static void Tick()
        {
            if (Shown.Count == 0) return;
            foreach (var channel in Shown.Where(s => Time.time >= s.Value.Until).Select(s => s.Key).ToList()) Remove(channel);
        }

        static void OnPing(long sender, string channel, string name, Vector3 pos, string detail)
        {
            var me = Player.m_localPlayer;
            var map = Minimap.instance;
            if (me == null || map == null) return;
            Remove(channel);
            var pin = map.AddPin(pos, Minimap.PinType.Ping, PingChannels.Detail(name, Text(detail, pos, me.transform.position)), false, false);
            Shown[channel] = (pin, Time.time + Seconds);
            Log?.LogDebug("пинг " + channel + ": " + pin.m_name);
        }

        static void Remove(string channel)
        {
            if (!Shown.TryGetValue(channel, out var shown)) return;
            Shown.Remove(channel);
            if (Minimap.instance != null) Minimap.instance.RemovePin(shown.Pin);
        }
    }
}
