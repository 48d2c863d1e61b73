using System.Linq;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSwitchDevice : SOLNOTECBaseDevice
    {
        [DescriptionAttribute("The category of this device. Used by the controller to put the device into a specific logical pool.")]
        public SOLNOTECSwitchCat Category { get; set; }
        [DescriptionAttribute("Can this device be a dimmer. True if the device has fade.")]
        public bool isDimmable { get; set; } = false;
        public bool hasIntRamp { get; set; } = false;
        [DescriptionAttribute("I or Intensity is a value from 0.0 to 1.0. Level 0.0 is off and 1.0 is full ON. Intermediate values are there somewhere.")]
        public double I { get; set; } = 0.0;
        [DescriptionAttribute("The scale to reference when I is scaled.")]
        public SOLNOTECScale IScale { get; set; } = new SOLNOTECScale();
        [DescriptionAttribute("The raw fade time to ramp the intensity value. Unit will have a unit conversion to make it more human readable. Not in milliseconds. Check TTunits for the resolution.")]
        public long TT { get; set; } = 0;
        [DescriptionAttribute("Unit of measurement used when translating TT for the platform. Default value of 1 i.e. 1 second. If value is 10 then resolution per 10 seconds.")]
        public long TTunitMs { get; set; } = 1;
        [DescriptionAttribute("The fade time to ramp the intensity value converted into the unit for the platform.")]
        public long TTdevice { get => TTunitMs > 0 ? TT / TTunitMs : TT; set => TT = TTunitMs <= 0 ? value : value * TTunitMs; }
        public void setOn(long fade)
        {
            onConsole?.Invoke($"{Name} SetOn({fade})");
            // TT is assigned before the virtual call so that an override reads the new fade.
            TT = fade;
            setOn();
        }
        public void setOff(long fade)
        {
            onConsole?.Invoke($"{Name} SetOff({fade})");
            TT = fade;
            setOff();
        }
        public void setI(double i, long fade)
        {
            onConsole?.Invoke($"{Name} setI(i={i}, fade={fade})");
            I = i;
            TT = fade;
            setI();
        }
        public virtual void setOn() { }
        public virtual void setOff() { }
        public virtual void setI() { }
        public virtual void setIntUp() { }
        public virtual void setIntDown() { }
        public virtual void setIntStop() { }

    }
}
