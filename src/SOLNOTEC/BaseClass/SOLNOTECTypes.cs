/*
 * Holds the small value types that devices share: a numeric scale from 0 to 100 by default, an
 * open or closed move state, and kind enums for switches and weather sensors.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECScale
    {
        [DescriptionAttribute("Lowest value of the scale.")]
        public double min { get; set; } = 0;
        [DescriptionAttribute("Highest value of the scale.")]
        public double max { get; set; } = 100;
    }

    public enum SOLNOTECMoveState { Open, Closed }

    public enum SOLNOTECSwitchCat { Switch, Light }

    public enum SOLNOTECWeatherSensorKind { Temperature, Humidity, Rain, Wind }
}
