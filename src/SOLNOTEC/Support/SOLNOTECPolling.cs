/*
 * Runs onTimedout on a thread-pool timer. Start replaces any earlier timer with one that fires at
 * once and then every given number of seconds; zero or less stops it, and Dispose is Start(0). An
 * exception from onTimedout goes to onException instead of escaping the timer callback.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///  Calls onTimedout now and then every given number of seconds
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        #region == Fields ==

        public Action                       onTimedout;
        public Action<string>               onConsole;
        public Action<string, Exception>    onException;

        private readonly object             locker = new object();
        private Timer                       timer;

        #endregion

        #region == Public ==

        /// <summary>
        ///  Start (or restart) polling; 0 stops
        /// </summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start {seconds}");
            lock (locker)
            {
                timer?.Dispose();
                // 30 seconds gives a period of 30000 ms. A Timer does not wait for its callback,
                // so a slow onTimedout can overlap the next tick.
                timer = seconds > 0 ? new Timer(tick, null, 0, seconds * 1000) : null;
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECPolling.Dispose");
            Start(0);
        }

        #endregion

        private void tick(object state)
        {
            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECPolling.onTimedout", ex);
            }
        }
    }
}
