// Stands in for Crestron's SDK on the control processor (Crestron.SimplSharp); the real one is not served by any registry.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        ///  Answers "ver" with this stand-in's version line, as the processor does; anything else fails
        /// </summary>
        public static bool SendControlSystemCommand(string cmd, ref string reply)
        {
            var ok = string.Equals(cmd?.Trim(), "ver", StringComparison.OrdinalIgnoreCase);
            reply = ok ? "Rail OS Version: " + typeof(CrestronConsole).Assembly.GetName().Version : string.Empty;
            return ok;
        }
    }
}
