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
