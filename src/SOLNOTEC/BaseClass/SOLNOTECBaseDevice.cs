/*
 * Gives every device its identity, address, availability and polling settings, plus console and
 * exception callbacks; the open/close/stop kind adds an open or closed state. Strings start empty,
 * flags start false and numbers start at zero, so a new device is unavailable and unpolled until a
 * caller sets these values.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        [DescriptionAttribute("Unique ID of this device.")]
        public string ID { get; set; } = string.Empty;
        [DescriptionAttribute("Name of this device.")]
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string MAC { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public int Number { get; set; }
        [DescriptionAttribute("Is this device reachable.")]
        public bool isAvailable { get; set; } = false;
        public bool isInitialized { get; set; } = false;
        [DescriptionAttribute("Does this device need polling for its state.")]
        public bool hasPolling { get; set; } = false;
        public int pollingSeconds { get; set; } = 0;
        public int pollingMin { get; set; } = 0;
        public int pollingMax { get; set; } = 0;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Does nothing here; a device that needs polling overrides it.
        /// </summary>
        public virtual void pollingUpdate() { }
    }

    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
        [DescriptionAttribute("Open or closed.")]
        public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.Open;
        [DescriptionAttribute("Does this device report moving between states.")]
        public bool hasTransition { get; set; } = false;
    }
}
