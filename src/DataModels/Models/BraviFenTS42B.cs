using System;
using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("bravifents42b")]
    public class BraviFenTS42B : BaseModelProperties
    {
        public BraviFenTS42B()
        {
        }

        /// <summary>
        /// Seconds are fixed at zero, so two readings in the same minute share CaptureDateTime;
        /// invalid parts throw.
        /// </summary>
        public BraviFenTS42B(int year, int month, int day, int hour, int minute, bool isFahrenheit, bool isSourceHead)
        {
            CaptureDateTime = new DateTime(year, month, day, hour, minute, 0).ToString(MainPageOriginal.DateTimeDisplayFormat);

            // Both flags map to fixed enum values; the default constructor leaves Unit as
            // Fahrenheit and Source as Head.
            Unit = isFahrenheit ? MeasurementUnit.Fahrenheit : MeasurementUnit.Celsius;
            Source = isSourceHead ? MeasurementSource.Head : MeasurementSource.Ear;
        }

        public double Value { get; set; }
        public MeasurementSource Source { get; set; }
        public MeasurementUnit Unit { get; set; }

        public enum MeasurementSource
        {
            Head,
            Ear,
        }

        public enum MeasurementUnit
        {
            Fahrenheit,
            Celsius,
        }
    }
}
