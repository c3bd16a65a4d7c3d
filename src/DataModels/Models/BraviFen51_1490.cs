using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("bravifen51_1490")]
    public class BraviFen51_1490 : BaseModelProperties
    {
        /// <summary>
        /// Blood pressure reading; UserId takes part in duplicate checks.
        /// </summary>
        public int Systolic { get; set; }
        public int Diastolic { get; set; }
        public int PulseRate { get; set; }
        public int UserId { get; set; }
    }
}
