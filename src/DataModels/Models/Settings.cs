using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("settings")]
    public class Settings : BaseModelProperties
    {
        /// <summary>
        /// Single settings value; GetSettings reads only the first row.
        /// </summary>
        public string SOEURL { get; set; }
    }
}
