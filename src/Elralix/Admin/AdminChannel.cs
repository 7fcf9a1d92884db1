/*
 * The route of admin commands: an admin's console command `elralix <module> …` travels to the
 * server, runs the module's handler there and the reply comes back to the admin's console; the
 * server also reads a command file in the config folder and writes the replies beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Elralix.Admin
{
    /// <summary>Handler of one module: command line after the module word, admin name, admin id → reply.</summary>
    public delegate string AdminHandler(string line, string admin, string adminId);

    public static class AdminChannel
    {
        public const string Command = "elralix";
        const string AskRpc = "elralix.Admin.Ask", ReplyRpc = "elralix.Admin.Reply";

        sealed class Module { public IEnumerable<string> Verbs; public AdminHandler Handler; public ManualLogSource Log; }

        static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>(StringComparer.OrdinalIgnoreCase);
        static readonly List<Action<ZRoutedRpc>> OnNetwork = new List<Action<ZRoutedRpc>>();
        static ZRoutedRpc _hooked;
        static ManualLogSource _log;

        public static void Register(string module, IEnumerable<string> verbs, AdminHandler handler, ManualLogSource log)
        {
            if (Modules.Count == 0) CommandManager.Instance.AddConsoleCommand(new ConsoleEntry());
            Modules[module] = new Module { Verbs = verbs, Handler = handler, Log = log };
            _log = log;
        }

        /// <summary>Runs register once for each network session (now, or when the next one starts).</summary>
        public static void WhenNetwork(Action<ZRoutedRpc> register)
        {
            OnNetwork.Add(register);
            if (_hooked != null) register(_hooked);
        }

        /// <summary>Every frame: hooks the command route into a new network session.</summary>
        public static void Tick()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _hooked) return;
            _hooked = rpc;
            rpc.Register<string>(AskRpc, OnAsk);
            rpc.Register<string>(ReplyRpc, OnReply);
            foreach (var register in OnNetwork) register(rpc);
        }

        /// <summary>Console side: text after `elralix`, sent to the server.</summary>
        public static void Send(string text)
        {
            Tick();
            if (_hooked == null) { _log?.LogWarning("нет связи с сервером"); return; }
            _hooked.InvokeRoutedRPC(_hooked.GetServerPeerID(), AskRpc, text ?? "");
        }

        static void OnAsk(long sender, string text)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            var peer = net.GetPeer(sender);
            string host = peer?.m_socket?.GetHostName();
            string reply = host != null && net.IsAdmin(host) ? Run(text, peer.m_playerName, host) : "команды — только администратору сервера";
            _hooked.InvokeRoutedRPC(sender, ReplyRpc, reply);
        }

        static void OnReply(long sender, string reply) => _log?.LogInfo(reply);

        /// <summary>Server side: `module verb …` → the module's reply.</summary>
        public static string Run(string text, string admin, string adminId)
        {
            var words = (text ?? "").Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Modules.TryGetValue(words[0], out var m))
                return AdminProtocol.Unknown(words.Length == 0 ? "" : words[0], Modules.Keys);
            m.Log?.LogInfo(Command + " " + text.Trim() + " (" + admin + ")");
            try { return m.Handler(words.Length > 1 ? words[1] : "", admin, adminId); }
            catch (Exception e) { m.Log?.LogError(e.ToString()); return "ошибка: " + e.Message; }
        }

        /// <summary>
        /// Server side: runs each line of &lt;config&gt;/&lt;guid&gt;.command.txt with handler, no admin
        /// in the world; the replies go to &lt;guid&gt;.reply.txt and the command file is removed.
        /// </summary>
        public static void CheckFile(string guid, string title, AdminHandler handler)
        {
            string path = Path.Combine(Paths.ConfigPath, guid + ".command.txt");
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
            File.Delete(path);
            var replies = new List<string>();
            foreach (var line in lines)
            {
                string reply;
                try { reply = handler(line.Trim(), title, ""); }
                catch (Exception e) { reply = "ошибка: " + e.Message; }
                _log?.LogInfo(title + ": файл команды: " + line.Trim() + " → " + reply);
                replies.Add("> " + line.Trim() + "\n" + reply);
            }
            File.WriteAllLines(Path.Combine(Paths.ConfigPath, guid + ".reply.txt"), replies);
        }

        /// <summary>The console command that carries an admin's text to the server.</summary>
        sealed class ConsoleEntry : ConsoleCommand
        {
            public override string Name => Command;
            public override string Help => "команды модулей: " + Command + " <модуль> …";
            public override void Run(string[] args) => Send(string.Join(" ", args));
        }
    }
}
