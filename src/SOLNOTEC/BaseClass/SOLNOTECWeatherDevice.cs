/*
 * Extends the sensor device with weather readings such as wind, rain, lightning, forecasts, alerts
 * and accessory sensors. Each kind of reading is paired with a has* flag that says whether the
 * device supports it. The setters never change one another, so whoever fills the object must set
 * the flags and the values together. ToString reads the flags to choose which values to print, and
 * it also uses the inherited ID, Name, temperature and humidity members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace SOLNOTEC.BaseClass
{
    [AdvancedDescription("Weather Device", "Reports various environmental weather conditions like wind, rain etc.")]
    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
    {

        private bool _hasWind = false;
        [DescriptionAttribute("Is true if this device has wind capabilities.")]
        public bool hasWind { get => _hasWind; set => _hasWind = value; }

        /// <summary>
        /// The wind values are plain stored numbers with no unit conversion, and windDirection
        /// holds whole degrees only.
        /// </summary>
        private double _windSpeed = 0;
        [DescriptionAttribute("The average windspeed mph.")]
        public double windSpeed { get => _windSpeed; set => _windSpeed = value; }

        private double _windGust = 0;
        [DescriptionAttribute("The maximum windspeed in gust mph.")]
        public double windGust { get => _windGust; set => _windGust = value; }

        private double _windLull = 0;
        [DescriptionAttribute("The minimum windspeed in lull mph.")]
        public double windLull { get => _windLull; set => _windLull = value; }

        private long _windDirection = 0;
        [DescriptionAttribute("The wind direction in degrees.")]
        public long windDirection { get => _windDirection; set => _windDirection = value; }

        private bool _hasRain = false;
        [DescriptionAttribute("Is true if this device has rain capabilities.")]
        public bool hasRain { get => _hasRain; set => _hasRain = value; }

        private bool _isRaining = false;
        [DescriptionAttribute("Is true if the the device is currently detecting rain.")]
        public bool isRaining { get => _isRaining; set => _isRaining = value; }

        /// <summary>
        /// isRaining is not derived from rainRate, so a nonzero rate can sit beside isRaining
        /// false.
        /// </summary>
        private double _rainRate = 0;
        [DescriptionAttribute("Rate of rain: mm / hour.")]
        public double rainRate { get => _rainRate; set => _rainRate = value; }

        /// <summary>
        /// Nothing here resets rainToday, so any daily reset must come from the code that assigns
        /// it.
        /// </summary>
        private double _rainToday = 0;
        [DescriptionAttribute("Total rain accumulated today but not reset.")]
        public double rainToday { get => _rainToday; set => _rainToday = value; }

        private bool _hasUV = false;
        [DescriptionAttribute("Is true if this device has Ultra-Violet capabilities.")]
        public bool hasUV { get => _hasUV; set => _hasUV = value; }

        /// <summary>
        /// The UV index is kept as a double, so fractional index values are preserved.
        /// </summary>
        private double _uv = 0;
        [DescriptionAttribute("Current UV index.")]
        public double uv { get => _uv; set => _uv = value; }

        private bool hasSolar = false;
        [DescriptionAttribute("Is true if this device has solar radiation capabilities.")]
        public bool hasSolarRadiation { get => hasSolar; set => hasSolar = value; }

        private long _solarRadiation = 0;
        [DescriptionAttribute("Solar radiation in W/m^2.")]
        public long solarRadiation { get => _solarRadiation; set => _solarRadiation = value; }

        private bool _hasLightning = false;
        [DescriptionAttribute("Is true if this device has lightning capabilities.")]
        public bool hasLightning { get => _hasLightning; set => _hasLightning = value; }

        /// <summary>
        /// Lightning distance and count are stored as whole numbers.
        /// </summary>
        private long _lightningDistance = 0;
        [DescriptionAttribute("Distance from this device that lightning was detected miles.")]
        public long lightningDistance { get => _lightningDistance; set => _lightningDistance = value; }

        private long _lightningCount = 0;
        [DescriptionAttribute("Number of lightning strikes detected")]
        public long lightningCount { get => _lightningCount; set => _lightningCount = value; }

        /// <summary>
        /// Defaults to DateTime.MinValue until a time is assigned.
        /// </summary>
        private DateTime _lightningTime = DateTime.MinValue;
        [DescriptionAttribute("The time when the last lightning ocured.")]
        public DateTime lightningTime { get => _lightningTime; set => _lightningTime = value; }

        private bool _hasBattery = false;
        [DescriptionAttribute("Is true if this device has battery capabilities.")]
        public bool hasBattery { get => _hasBattery; set => _hasBattery = value; }

        private double _batteryVolts = 0;
        [DescriptionAttribute("The Device's battery volts.")]
        public double batteryVolts { get => _batteryVolts; set => _batteryVolts = value; }

        /// <summary>
        /// Not derived from the forecast list: it stays false until it is set, even if forecasts
        /// are added.
        /// </summary>
        private bool _hasForecast = false;
        [DescriptionAttribute("Is true if the forecast list contains a future forecast.")]
        public bool hasForecast { get => _hasForecast; set => _hasForecast = value; }

        private string _conditions = string.Empty;
        [DescriptionAttribute("A short text description of the current conditions for the local area.")]
        public string conditions { get => _conditions; set => _conditions = value; }

        /// <summary>
        /// The lists start empty for each instance. The setters replace the whole list, so a caller
        /// still holding the old list no longer sees the device's data.
        /// </summary>
        private List<SOLNOTECWeatherForecast> _forecast = new List<SOLNOTECWeatherForecast>();
        [DescriptionAttribute("Subsequent weather forecast. Currently this a list of 3 forecasts.\r\n  Index 0 is tomorrow.\r\n  Index 1 is the day after that.\r\n         ...")]
        public List<SOLNOTECWeatherForecast> forecast { get => _forecast; set => _forecast = value; }

        private DateTime _updated = DateTime.MinValue;
        [DescriptionAttribute("Date and time this data was last centrally updated.")]
        public DateTime updated { get => _updated; set => _updated = value; }

        /// <summary>
        /// Like hasForecast, hasAlerts and hasSensors are independent of whether their lists
        /// contain items.
        /// </summary>
        private bool _hasAlerts = false;
        [DescriptionAttribute("Is true if this device has a list of weather alerts.")]
        public bool hasAlerts { get => _hasAlerts; set => _hasAlerts = value; }

        /// <summary>
        /// An empty list means no alerts, so alerts.Count answers whether any alert is active.
        /// </summary>
        private List<SOLNOTECWeatherAlert> _alerts = new List<SOLNOTECWeatherAlert>();
        [DescriptionAttribute("List of local weather alerts. If empty no alerts.")]
        public List<SOLNOTECWeatherAlert> alerts { get => _alerts; set => _alerts = value; }

        private bool _hasSensors = false;
        [DescriptionAttribute("Is true if this device has a list of sensors.")]
        public bool hasSensors { get => _hasSensors; set => _hasSensors = value; }

        private List<SOLNOTECWeatherSensor> _sensors = new List<SOLNOTECWeatherSensor>();
        [DescriptionAttribute("List of weather sensors. If empty no sensors.")]
        public List<SOLNOTECWeatherSensor> sensors { get => _sensors; set => _sensors = value; }

        private bool isStationsPressure = false;
        [DescriptionAttribute("Is true, pressure read from the device's barrometer. False is estimated.")]
        public bool isStationPressure { get => isStationsPressure; set => isStationsPressure = value; }

        private bool hasElev = false;
        [DescriptionAttribute("Is true this device has a user setable elevation.")]
        public bool hasElevation { get => hasElev; set => hasElev = value; }

        private double elev = 0;
        [DescriptionAttribute("The elevation in feet above sea level.")]
        public double elevation { get => elev; set => elev = value; }

        /// <summary>
        /// Builds a one-line summary. Each label always prints, but its value is empty when the
        /// flag is false, so a device without wind yields "Wind: ". Lightning is the exception: its
        /// whole segment, label included, is dropped. For example, a wind speed of 5 gusting to 12
        /// from 270 prints "Wind: 5/12@270". forecast.Count is read unconditionally, so forecast
        /// must not be null.
        /// </summary>
        public override string ToString() => $"ID: {ID} Name: {Name}" +
            $" Temperature: {(hasTemperature ? $"{temperature}" : "")}" +
            $" Humidity {(hasHumidity ? $"{humidity}" : "")}" +
            $" Wind: {(hasWind ? $"{windSpeed}/{windGust}@{windDirection}" : "")}" +
            $" Rain: {(hasRain ? $"{isRaining}/{rainToday}" : "")}" +
            $" {(hasLightning ? $" Lightning: {lightningCount}/{lightningDistance}" : "" )}" +
            $" Forecast: {forecast.Count}";

    }
}
