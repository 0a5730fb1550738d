// Stand-in for the Crestron SDK's console (Crestron.SimplSharp.CrestronConsole): no registry serves the SDK,
// so this writes to standard output and has no control system to ask.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>Writes one line to standard output.</summary>
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>There is no control system here: the response stays empty and the command fails.</summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = string.Empty;
            return false;
        }
    }
}
