using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class BraviFen51_1490Methods : BaseModelMethods<BraviFen51_1490>
    {
        public bool HasItemWithDate(BraviFen51_1490 y)
        {
            lock (dbLock)
            {
                // Duplicate needs time, all three vitals, user slot and serial to match.
                return Conn.GetAllWithChildren<BraviFen51_1490>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Systolic == y.Systolic
                && x.Diastolic == y.Diastolic
                && x.PulseRate == y.PulseRate
                && x.UserId == y.UserId
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
