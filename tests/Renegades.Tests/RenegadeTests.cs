/*
 * Host checks of the renegade module as a whole: the settings file written at start, help and
 * status, spawn and clear, refusals, the command-file route and leader drops. AdminChannelTests
 * covers the command channel's refusals.
 */
using System.IO;
using Xunit;

namespace Renegades.Tests
{
    [Collection("world")]
    public class RenegadeTests
    {
        readonly World _world;
        public RenegadeTests(World world) { _world = world; }

        [Fact]
        public void AwakeWritesTheSettingsFile()
        {
            // Reads the config file the plugin wrote, relative to the working directory.
            var cfg = File.ReadAllText("BepInEx/config/elralix.Renegades.cfg");
            Assert.Contains("[Leader]", cfg);
            Assert.Contains("Tokens = 1-1,1-2,2-3,2-4,3-5,4-6,5-8,6-9", cfg);
        }

        [Fact]
        public void HelpAndStatusAnswer()
        {
            var output = _world.Run("elralix renegade help", "elralix renegade status");
            Assert.Contains("spawn <тир 1-8>", output);
            Assert.Contains("General.Faction = Boss", output);
        }

        [Fact]
        public void SpawnedRenegadesAreListedThenCleared()
        {
            // spawn 2 2 1 shield gives tier 2, two renegades, one star and the shield role. list
            // tags each one with the admin camp, and clear removes both.
            var output = _world.Run("elralix renegade spawn 2 2 1 shield", "elralix renegade list");
            Assert.Contains("создано: отступники, тир 2 (Чёрный лес), ★1, щитоносец ×2", output);
            Assert.Contains("тир 2 (Чёрный лес), ★1, щитоносец, лагерь admin", output);
            Assert.Contains("убрано отступников: 2, без добычи", _world.Run("elralix renegade clear"));
            Assert.Contains("отступников нет", _world.Run("elralix renegade list"));
        }

        [Fact]
        public void WrongVerbAndBadTierAreRefused()
        {
            Assert.Contains("неизвестное «bogus»; есть: help, status", _world.Run("elralix renegade bogus"));
            Assert.Contains("тир — число от 1 до 8", _world.Run("elralix renegade spawn 9"));
            Assert.Contains("вожак — только по одному", _world.Run("elralix renegade spawn 2 3 1 leader"));
        }

        [Fact]
        public void CommandFileIsAnsweredBeside()
        {
            // The reply to a command file is written to the reply file beside it, starting with
            // the echoed command, and the command file is deleted.
            var output = _world.Run("file status", "wait 6");
            Assert.Contains("файл команды: status → отступников", output);
            Assert.StartsWith("> status", File.ReadAllText("BepInEx/config/elralix.Renegades.reply.txt"));
            Assert.False(File.Exists("BepInEx/config/elralix.Renegades.command.txt"));
        }

        [Fact]
        public void KilledLeaderDropsItsClanTokens()
        {
            // A tier 1 leader drops its clan token but not an axe.
            var output = _world.Run("elralix renegade spawn 1 1 0 leader", "kill", "drops");
            Assert.Contains("drop: ElralixClanToken x1", output);
            Assert.DoesNotContain("drop: Axe", output);
        }
    }
}

namespace Renegades.Tests
{
    [Collection("world")]
    public class AdminChannelTests
    {
        readonly World _world;
        public AdminChannelTests(World world) { _world = world; }

        [Fact]
        public void ChannelRefusesNonAdminsAndUnknownModules()
        {
            Assert.Contains("неизвестное «camps»; есть: renegade", _world.Run("elralix camps status"));
            // Removing the admin host from AdminList makes the channel refuse. finally adds it
            // back so later tests keep admin rights.
            ZNet.instance.AdminList.Remove(Host.AdminHost);
            try { Assert.Contains("команды — только администратору сервера", _world.Run("elralix renegade status")); }
            finally { ZNet.instance.AdminList.Add(Host.AdminHost); }
        }
    }
}
