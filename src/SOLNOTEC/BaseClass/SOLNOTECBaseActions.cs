/*
 * Bundles the callback slots and the linked flag of a manager of many devices. Each callback stays
 * null until a caller assigns it, and Dispose does nothing unless a subclass overrides it.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    ///  Callbacks of a manager of many devices
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public bool isLinked { get; set; } = false;

        public virtual void Dispose() { }
    }
}
