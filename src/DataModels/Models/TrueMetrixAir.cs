using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("truemetrixair")]
    public class TrueMetrixAir : BaseModelProperties
    {
        /// <summary>
        /// In mg/dL
        /// </summary>
        public int Glucose { get; set; }
    }
}
