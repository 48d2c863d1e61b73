/*
 * Tracks whether one file exists on the processor. Start checks at once, then a timer checks every
 * second. Each check compares the result with the last one under the lock and calls onChanged only
 * when it differs. Because set starts false, a file present at Start reports true at once, while
 * an absent file reports nothing. Dispose stops the timer, and isSet returns the last result.
 */
using System;
using System.Threading;
using Crestron.SimplSharp.CrestronIO;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///  Set while a file exists on the processor; checked every second once started
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        #region == Fields ==

        public Action<bool>                 onChanged;
        public Action<string>               onConsole;
        public Action<string, Exception>    onException;

        private readonly object             locker = new object();
        private readonly string             path;
        private Timer                       timer;
        private bool                        set;

        #endregion

        public SOLNOTECFileFlag(string folder, string name)
        {
            // Plain concatenation, so folder needs its trailing separator: "a/" with "b" gives
            // "a/b", while "a" with "b" gives "ab".
            path = folder + name;
        }

        #region == Public ==

        public bool isSet { get { lock (locker) return set; } }

        /// <summary>
        ///  Check now, then every second
        /// </summary>
        public void Start()
        {
            onConsole?.Invoke($"SOLNOTECFileFlag.Start {path}");
            check(null);
            lock (locker)
            {
                // Calling Start again replaces the timer, so only one timer runs at a time.
                timer?.Dispose();
                timer = new Timer(check, null, 1000, 1000);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke($"SOLNOTECFileFlag.Dispose {path}");
            lock (locker)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        #endregion

        private void check(object state)
        {
            try
            {
                bool now = File.Exists(path), changed;
                lock (locker)
                {
                    changed = now != set;
                    set = now;
                }
                // onChanged is called outside the lock, so a handler may read isSet without
                // blocking.
                if (changed)
                    onChanged?.Invoke(now);
            }
            catch (Exception ex)
            {
                onException?.Invoke($"SOLNOTECFileFlag.check {path}", ex);
            }
        }
    }
}
