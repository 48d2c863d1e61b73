/*
 * Holds one day's forecast: date, text conditions, an icon reference, high and low temperatures
 * and the chance of precipitation. Every field has a default, so an unfilled forecast has
 * DateTime.MinValue as its date, empty strings and zeros.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    [AdvancedDescription("Weather Forecast", "Contains a forecast of weather for a specific day in the future.")]
    public class SOLNOTECWeatherForecast 
    {
        private DateTime _date = DateTime.MinValue;
        [DescriptionAttribute("The Date of this forecast.")]
        public DateTime date { get => _date; set => _date = value; }

        private string _conditions = string.Empty;
        [DescriptionAttribute("A short text description on the weather conditions forcast for this date.")]
        public string conditions { get => _conditions; set => _conditions = value; }

        /// <summary>
        /// The icon string is stored exactly as given. Nothing here splits it at the question mark,
        /// so extracting the icon name is left to the consumer.
        /// </summary>
        private string _icon = string.Empty;
        [DescriptionAttribute("A question mark ? delimited URI link to an icon depicting a general idea of the weather. The icon name is the first element in the link.\r\nExample link https://www.wunderground.com/forecastfax/images/r10chtml/overcast.gif?maxageseconds=1&buster=0.15693703044078393. \r\nThere is a catalog of possible icons, how to get this catelog is not reveiled here.")]
        public string icon { get => _icon; set => _icon = value; }

        private double _high = 0;
        [DescriptionAttribute("The high temperature forcasts for this date.")]
        public double high { get => _high; set => _high = value; }

        private double _low = 0;
        [DescriptionAttribute("The low temperature forcasts for this date.")]
        public double low { get => _low; set => _low = value; }

        /// <summary>
        /// The chance is a whole number, so a fractional chance has to be converted before it is
        /// stored.
        /// </summary>
        private long _PrecipChance = 0;
        [DescriptionAttribute("The chance that the day is going to have precipitation.")]
        public long precipChance { get => _PrecipChance; set => _PrecipChance = value; }

        /// <summary>
        /// The icon is left out of the summary.
        /// </summary>
        public override string ToString() => $"Date: {date} Cond: {conditions} High: {high} Low: {low} Chance: {precipChance}";


    }
}
