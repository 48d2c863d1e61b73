using System;
using System.Text.RegularExpressions;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    /// <summary>
    ///  Determine which OS version this processor is running
    /// </summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string>            onConsole;
        public static Action<string, Exception> onException;

        /// <summary>
        /// Guards the cached version and retry counters. Lookup is only called under this lock, so
        /// the console command is never issued twice at once.
        /// </summary>
        private static readonly object          locker = new object();
        private static string                   text = string.Empty;
        private static int                      osMajor;             // Major version as looked up
        private static int                      osMinor;             // Minor version as looked up
        private static int                      lookups;             // Number of lookups tried
        private static int                      lastLookup;          // The time of the last lookup

        /// <summary>
        ///  Returns the whole version
        /// </summary>
        public static string version()
        {
            onConsole?.Invoke(@"SOLNOTECHomeVersion.version");

            lock (locker)
            {
                lookup();

                return text;
            }
        }

        /// <summary>
        ///  Return true if this OS version matches or is later than the reference version
        /// </summary>
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format(@"SOLNOTECHomeVersion.atLeast {0}.{1}", major, minor));
            // For example, OS 2.3 gives true for atLeast(2, 3) and atLeast(1, 9) and false for
            // atLeast(2, 4). The caller's unknown is returned while no version is known.
            lock (locker)
            {
                // Update as found
                lookup();

                // Not known
                if (text == string.Empty)
                    return unknown;

                // Compare
                return osMajor > major || (osMajor == major && osMinor >= minor);
            }
        }

        // Parses the OS version out of the control system
        private static void lookup()
        {
            // A found version is cached for good, and only failures lead to further queries.
            if (text != string.Empty)
                return;

            // After 3 tries, try at most once a minute
            if (lookups >= 3 && Environment.TickCount - lastLookup < 60 * 1000)
                 return;

            // Failed attempts count too, so the first three calls query back to back before the
            // one-minute spacing applies.
            lookups++;
            lastLookup = Environment.TickCount;

            onConsole?.Invoke(string.Format(@"SOLNOTECHomeVersion.clamp ({0} pending)", lookups));

            try
            {
                string reply = string.Empty;
                // err is only logged, and the reply is parsed whatever it returns.
                var err = CrestronConsole.SendControlSystemCommand(@"ver", ref reply);

                var match = matchVersion(reply);
                onConsole?.Invoke(string.Format(@"SOLNOTECHomeVersion.clamp err={0} matched={1}", err, match.Success));

                // Give up on this query - do not retain a value
                if (false == match.Success)
                    return;

                osMajor = Int32.Parse(match.Groups[2].Value);
                osMinor = Int32.Parse(match.Groups[3].Value);

                // text is set last, so if parsing throws it stays empty and a later call retries.
                text = match.Groups[1].Value;
            }
            catch(Exception Ex)
            {
                onException?.Invoke(@"SOLNOTECHomeVersion.version", Ex);
            }
        }

        // Find the version after whichever tag appears
        private static Match matchVersion(string b)
        {
            onConsole?.Invoke(@"SOLNOTECHomeVersion.matchClamp");
            var found = Match.Empty;
            foreach (var tag in new string[] { @"Cafe OS Version", @"Rail OS Version" })
            {
                found = Regex.Match(b == null ? String.Empty : b, Regex.Escape(tag) + @":\s*(([0-9]+)\.([0-9]+)\.([0-9]+)\.([0-9]+))");
                if (found.Success)
                    break;
            }

            return found;
        }
    }
}
