using SQLite;

namespace RALNEVEX.DataModels.Models
{
    [Table("relionpremierblu")]
    public class ReliOnPremierBLU : BaseModelProperties
    {
        /// <summary>
        /// In mg/dL
        /// </summary>
        public int Glucose { get; set; }
    }
}
