// Stand-in for the mod loader's log source (BepInEx.Logging): lines go to the console.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);

        /// <summary>
        /// Goes straight to the console; BepInEx passes log events to its listeners.
        /// </summary>
        private void Write(string level, object data) => System.Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}
