/*
 * Server side of ping markers: sends a named marker at a world position to one player or all.
 */
using BepInEx.Logging;
using UnityEngine;

namespace Elralix.Pings
{
    public static class PingSender
    {
        public const string Rpc = "elralix.Ping";
        public static ManualLogSource Log;

        public static void SendAll(string channel, string name, Vector3 pos, string detail)
            => Send(ZRoutedRpc.Everybody, channel, name, pos, detail);

        public static void Send(string channel, string name, Vector3 pos, ZNetPeer peer, string detail)
        {
            if (peer != null) Send(peer.m_uid, channel, name, pos, detail);
        }

        static void Send(long target, string channel, string name, Vector3 pos, string detail)
        {
            if (ZRoutedRpc.instance == null) { Log?.LogWarning("пинг " + channel + ": нет сети"); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, Rpc, channel, name, pos, detail ?? "");
        }
    }
}
