using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("bravifen51_102")]
    public class BraviFen51_102 : BaseModelProperties
    {
        /// <summary>
        /// Unit depends on isLBS; kilograms cannot be assumed.
        /// </summary>
        public double Weight { get; set; }
        public bool isLBS { get; set; }
    }
}
