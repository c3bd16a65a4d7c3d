using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("onetouch")]
    public class OneTouch : BaseModelProperties
    {
        /// <summary>
        /// In mg/dL
        /// </summary>
        public int Glucose { get; set; }
    }
}
