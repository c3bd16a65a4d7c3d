using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("omron")]
    public class Omron : BaseModelProperties
    {
        /// <summary>
        /// Unit: mMHg
        /// </summary>
        public int Systolic { get; set; }

        /// <summary>
        /// Unit: mMHg
        /// </summary>
        public int Diastolic { get; set; }

        /// <summary>
        /// Unit: per min.
        /// </summary>
        public int PulseRate { get; set; }

        /// <summary>
        /// Unit: mMHg
        /// </summary>
        public int MeanArterialPressure { get; set; }

        /// <summary>
        /// Flags a reading whose capture date could not be relied on.
        /// </summary>
        public bool ErroredDate { get; set; }
    }
}
