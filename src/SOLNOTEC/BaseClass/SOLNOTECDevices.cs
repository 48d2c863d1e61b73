/*
 * Defines the concrete device kinds on top of the base classes: relay, light, sensor, button list,
 * button and appliance. A relay turns setOn and setOff into setClose and setOpen of its tri-state
 * base. Button-list presses and appliance activities reach subclasses through virtual methods that
 * do nothing here.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayDevice : SOLNOTECTriStateDevice
    {
        [DescriptionAttribute("Is the relay closed.")]
        public bool isOn { get; set; } = false;
        [DescriptionAttribute("Is true when the state can only be read, as for a sensor.")]
        public bool isReadOnly { get; set; } = false;

        /// <summary>
        /// Logs the call, then hands over to the base's close.
        /// </summary>
        public void setOn()
        {
            onConsole?.Invoke($"{Name} setOn");
            setClose();
        }

        public void setOff()
        {
            onConsole?.Invoke($"{Name} setOff");
            setOpen();
        }
    }

    public class SOLNOTECLightDevice : SOLNOTECSwitchDevice
    {
        [DescriptionAttribute("Is the light on.")]
        public bool isOn { get; set; } = false;
    }

    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public bool hasTemperature { get; set; } = false;
        public double temperature { get; set; } = 0;
        public bool hasHumidity { get; set; } = false;
        public double humidity { get; set; } = 0;
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        // Button index was pressed; values are the button's configured name, choice and data
        public virtual void setPress(int index, string[] values) { }
    }

    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
    }

    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        [DescriptionAttribute("Activities the appliance can run, e.g. off, power, eco.")]
        public List<string> activities { get; set; } = new List<string>();
        [DescriptionAttribute("Alerts the appliance can raise.")]
        public List<string> alerts { get; set; } = new List<string>();

        /// <summary>
        /// Does nothing here; the appliance entity calls it with the activity configured for the
        /// action that was run.
        /// </summary>
        public virtual void setActivity(string activity) { }
    }
}
