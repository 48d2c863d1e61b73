/*
 * Forwards messages to displayMessage with a local HH:mm:ss.fff prefix, but only between Start and
 * Stop. It starts stopped, and messages logged while stopped are dropped.
 */
using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    ///  Passes time-stamped messages to displayMessage while started
    /// </summary>
    public class SOLNOTECLogger
    {
        #region == Fields ==

        public Action<string>               displayMessage;

        /// <summary>
        /// volatile, so a Start or Stop on one thread is seen by Log on another.
        /// </summary>
        private volatile bool               started;

        #endregion

        #region == Public ==

        public void Start()
        {
            started = true;
        }

        public void Stop()
        {
            started = false;
        }

        public void Log(string message)
        {
            if (started)
                displayMessage?.Invoke(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }

        #endregion
    }
}
