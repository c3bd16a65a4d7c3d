using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("ohcareliteigm_1003f")]
    public class OhCareLiteIGM_1003F : BaseModelProperties
    {
        /// <summary>
        /// In mg/dL
        /// </summary>
        public int Glucose { get; set; }
    }
}
