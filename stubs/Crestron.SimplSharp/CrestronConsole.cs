/*
 * Stand-in for the controller SDK's console: PrintLine writes to standard output, and
 * SendControlSystemCommand answers from a table of replies that whoever plays the controller (the
 * example, a test) fills. A command with no entry returns false and an empty reply.
 */
using System;
using System.Collections.Concurrent;

namespace Crestron.SimplSharp
{
    /// <summary>Stand-in for the controller's console.</summary>
    public static class CrestronConsole
    {
        /// <summary>Reply to each console command, keyed by the command text.</summary>
        public static readonly ConcurrentDictionary<string, string> replies = new ConcurrentDictionary<string, string>();

        /// <summary>Writes one line to standard output.</summary>
        public static void PrintLine(string message) { Console.WriteLine(message); }

        /// <summary>Answers a console command from the reply table.</summary>
        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            bool known = replies.TryGetValue(command ?? string.Empty, out string answer);
            reply = known ? answer : string.Empty;
            return known;
        }
    }
}
