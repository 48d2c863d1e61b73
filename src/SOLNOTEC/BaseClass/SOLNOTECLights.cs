/*
 * Holds the state of one level of a multi-level light: whether it exists, is shown, is on and has
 * a level, plus the level value and the scale that maps platform values into it. Initializers give
 * the defaults, so a new instance reads as absent, shown, off and at level 0.0.
 */
using System.Linq;
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSubLight
    {
        [DescriptionAttribute("Does this sub-light exist? If true this level should be counted in the total number of levels this device has.")]
        public bool isPresent { get; set; } = false;
        [DescriptionAttribute("Should this sub-light be shown? If false this sub-light was excluded from the return result in the discovery method.")]
        public bool isShown { get; set; } = true;
        [DescriptionAttribute("Does this device have a level value? If this sub-light is present but it does not hava this value then value not used.")]
        public bool hasLevel { get; set; } = false;
        [DescriptionAttribute("Is this sub-light on? if false this level value is not used.")]
        public bool isOn { get; set; } = false;
        [DescriptionAttribute("Current color level as a double in the range of 0.0 - 1.0, of the sub-light.")]
        public double level { get; set; } = 0.0;
        /// <summary>
        /// Each instance gets its own scale object, so changing one sub-light's scale does not
        /// affect another.
        /// </summary>
        [DescriptionAttribute("The scale used to scale level values retrieved from platform to double range of 0.0 - 1.0. This value provided by user in the unit's device.lights.json file,\r\n    for example from lutron integration id. If none is given the default is 0 to 100.")]
        public SOLNOTECScale scale { get; set; } = new SOLNOTECScale();
    }
}
