// Stand-in for BepInEx's log source: prints "[Level  :Source] text" lines to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string name)
        {
            SourceName = name;
        }

        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
