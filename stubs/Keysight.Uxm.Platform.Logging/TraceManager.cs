// Stand-in for the maker's Keysight.Uxm.Platform.Logging library, which cannot be had here:
// only what this project calls, writing every event to the console's error stream.
using System.Diagnostics;

namespace Keysight.Uxm.Platform.Logging
{
    public static class TraceManager
    {
        public static TraceSource Create(string name)
        {
            var source = new TraceSource(name, SourceLevels.All);
            source.Listeners.Add(new ConsoleTraceListener(true));
            return source;
        }

        public static void Warning(this TraceSource source, string message)
        {
            source.TraceEvent(TraceEventType.Warning, 0, message);
        }

        public static void Error(this TraceSource source, string message)
        {
            source.TraceEvent(TraceEventType.Error, 0, message);
        }
    }
}
