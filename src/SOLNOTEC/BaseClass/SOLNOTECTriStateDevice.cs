/*
 * Describes a device that opens, closes and stops, with optional position and tilt. The has* flags
 * record which capabilities the device offers, and position and tilt hold the current values, with
 * position read against positionScale. Every command method here is an empty virtual, so a
 * subclass must override them for any command to have an effect.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        [DescriptionAttribute("The position value of this device. See positionScale for min and max values.")]
        public double position { get; set; } = 0;
        [DescriptionAttribute("The scale values for the position value. See position for current value of this device.")]
        public SOLNOTECScale positionScale { get; set; } = new SOLNOTECScale();
        [DescriptionAttribute("Flag indicating whether this device has a positon property. A false value indicates that the device does NOT have the capability.")]
        public bool hasPosition { get; set; } = false;
        [DescriptionAttribute("Flag indicating whether this device has a tilt property. A false value indicates that the device does NOT have the capability.")]
        public bool hasTilt { get; set; } = false;
        [DescriptionAttribute("The device's tilt value.")]
        public double tilt { get; set; } = 0.0;
        [DescriptionAttribute("Indicates whether the device has an open tilt feature.")]
        public bool hasOpenTilt { get; set; } = false;
        [DescriptionAttribute("Indicates wether the device has a close tilt feature.")]
        public bool hasCloseTilt { get; set; } = false;

        /// <summary>
        /// setPosition and setTiltPosition take the target as an argument rather than reading the
        /// position or tilt property.
        /// </summary>
        public virtual void setOpen() { }
        public virtual void setClose() { }
        public virtual void setStop() { }
        public virtual void setPosition(double value) { }
        public virtual void setTiltOpen() { }
        public virtual void setTiltClose() { }
        public virtual void setTiltPosition(double value) { }

    }
}
