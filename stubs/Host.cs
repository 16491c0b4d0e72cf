// Stand-ins for the host program (Privevex.Noah): its evaluation state and the maker's event-log client.
using System;

namespace Privevex.Noah
{
    public static class Program
    {
        // The evaluation check stays in force: nothing here verifies it.
        public static bool Verified
        {
            get { return false; }
        }

        public static int GetConversionFlag()
        {
            return 0;
        }
    }

    public class NoahLoggerClient
    {
        public static readonly NoahLoggerClient Instance = new NoahLoggerClient();

        // Writes the event as one line to standard error.
        public void LogEvent(string[] outputData, string eventSource)
        {
            Console.Error.WriteLine(string.Join(" | ", outputData));
        }
    }
}
