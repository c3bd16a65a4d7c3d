using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class OmronMethods : BaseModelMethods<Omron>
    {
        public bool HasItemWithDate(Omron y)
        {
            lock (dbLock)
            {
                // Pulse and mean arterial pressure are ignored, so readings differing only there
                // count as duplicates.
                return Conn.GetAllWithChildren<Omron>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Systolic == y.Systolic
                && x.Diastolic == y.Diastolic
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
