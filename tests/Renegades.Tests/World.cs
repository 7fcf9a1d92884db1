using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Renegades.Tests
{
    /// <summary>One stand-in world per test run, started as the example host starts it.</summary>
    public sealed class World
    {
        public World()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            Host.Start();
        }

        /// <summary>Runs the body with the settings given, then the cleanup lines, and puts the settings back.</summary>
        public void With(Action body, string[] cleanup, params (string Section, string Key, string Value)[] settings)
        {
            var old = new List<(BepInEx.Configuration.ConfigEntryBase, object)>();
            foreach (var (section, key, value) in settings)
            {
                BepInEx.Configuration.ConfigEntryBase e = key == "FirstDelayMinutes" ? Host.Plugin.Config.Bind(section, key, 0f) : Host.Plugin.Config.Bind(section, key, "");
                old.Add((e, e.BoxedValue));
                e.SetSerializedValue(value);
            }
            try { body(); }
            finally
            {
                Run(cleanup);
                foreach (var (e, v) in old) e.BoxedValue = v;
            }
        }

        /// <summary>Runs host lines and returns what the plug-in printed meanwhile.</summary>
        public string Run(params string[] lines)
        {
            var output = new StringWriter();
            var old = System.Console.Out;
            System.Console.SetOut(output);
            try { foreach (var line in lines) Host.Line(line); }
            finally { System.Console.SetOut(old); }
            return output.ToString();
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
