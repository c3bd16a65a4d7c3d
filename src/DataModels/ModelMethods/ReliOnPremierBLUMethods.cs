using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class ReliOnPremierBLUMethods : BaseModelMethods<ReliOnPremierBLU>
    {
        public bool HasItemWithDate(ReliOnPremierBLU y)
        {
            lock (dbLock)
            {
                // Duplicate when time, glucose and serial all match one stored reading.
                return Conn.GetAllWithChildren<ReliOnPremierBLU>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Glucose == y.Glucose
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
