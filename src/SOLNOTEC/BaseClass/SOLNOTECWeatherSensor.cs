/*
 * Holds one accessory sensor of a weather device, identified by id and name and typed by kind. It
 * carries a temperature, a humidity, a generic value and a wet flag, and no code here ties these
 * readings to the kind. isPresent marks whether recent readings arrived. Instances are collected
 * in the weather device's sensors list.
 */
using System.Linq;

namespace SOLNOTEC.BaseClass
{
    [AdvancedDescription("Weather Sensor", "An acessory sensor sold seperately from the central weather station. An example could be a rain sensor to tell you it is raining and where a wind sensor can report wind speed and direction.")]
    public class SOLNOTECWeatherSensor 
    {

        private string _id = string.Empty;
        [DescriptionAttribute("The sensor's id. A unique string within the weather device. For hub devices this id will typically be a combination of channel and sensor: e.g. channel_1_temp.")]
        public string id { get => _id; set => _id = value; }

        private string _name = string.Empty;
        [DescriptionAttribute("The given name of the sensor. Should be unique for each sensor.")]
        public string name { get => _name; set => _name = value; }

        private SOLNOTECWeatherSensorKind _kind;
         [DescriptionAttribute("The kind of sensor.")]
       public SOLNOTECWeatherSensorKind kind { get => _kind; set => _kind = value; }

        private bool _isPresent = false;
        [DescriptionAttribute("Flag indicating that the seonsor is present. A false value indicates the sensor did not send a value recently and is NOT considered reliable. Often can happen with battery encoders that turn off to conserve battery life.")]
        public bool isPresent { get => _isPresent; set => _isPresent = value; }

        private double _temp = 0;
        [DescriptionAttribute("The sensor's current temperature.")]
        public double temperature { get => _temp; set => _temp = value; }

        /// <summary>
        /// Starts at -1 rather than 0, so a sensor that never reported humidity can be told apart
        /// from one reading 0.
        /// </summary>
        private long _humidity = -1;
        [DescriptionAttribute("The sensor's current humidity. Is negative (-1) when not present.")]
        public long humidity { get => _humidity; set => _humidity = value; }

        private double _value = 0;
        public double value { get => _value; set => _value = value; }

        private bool _isWet = false;
        public bool isWet { get => _isWet; set => _isWet = value; }

        /// <summary>
        /// isPresent adds nothing when true and "not present" when false. A present sensor
        /// therefore shows two spaces between kind and "temp".
        /// </summary>
        public override string ToString() => $"{id} {name} {kind} {(isPresent ? string.Empty : "not present")} temp {temperature} humidity {humidity} value {value} wet {isWet}";


    }
}
