/*
 * Holds one weather alert as strings for identity, event, headline and severity, plus start and
 * end times. Each field starts as an empty string or DateTime.MinValue, so an alert that was never
 * filled reads as blank, with minimum-time bounds.
 */
using System;
namespace SOLNOTEC.BaseClass
{
    [AdvancedDescription("Weather Alert", "Contains a code and metadata about local weather alerts. An empty alerts list means there are NO weather alerts.")]
    public class SOLNOTECWeatherAlert 
    {

        private string _id = string.Empty;
        [DescriptionAttribute("The name of the weather alert.")]
        public string id { get => _id; set => _id = value; }

        private string _eventName = string.Empty;
        [DescriptionAttribute("The event name of the weather alert.")]
        public string eventName { get => _eventName; set => _eventName = value; }

        private string _headline = string.Empty;
        [DescriptionAttribute("The weather alert headline.")]
        public string headline { get => _headline; set => _headline = value; }

        private string _severity = string.Empty;
        [DescriptionAttribute("The weather alert's severity. Some possible result are: Advisory, Watch, Warning.")]
        public string severity { get => _severity; set => _severity = value; }

        private DateTime _start = DateTime.MinValue;
        [DescriptionAttribute("The start of this alert.")]
        public DateTime start { get => _start; set => _start = value; }

        [DescriptionAttribute("The end of this alert.")]
        private DateTime _end = DateTime.MinValue;
        public DateTime end { get => _end; set => _end = value; }

        /// <summary>
        /// Leaves out id and headline. The times print in the current culture's default DateTime
        /// format.
        /// </summary>
        public override string ToString() => $"Event {eventName} Severity {severity} Start {start} End {end}";
    }

}
