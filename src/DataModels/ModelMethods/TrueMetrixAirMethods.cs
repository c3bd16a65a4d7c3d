using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class TrueMetrixAirMethods : BaseModelMethods<TrueMetrixAir>
    {
        public bool HasItemWithDate(TrueMetrixAir y)
        {
            lock (dbLock)
            {
                // Duplicate when time, glucose and serial all match one stored reading.
                return Conn.GetAllWithChildren<TrueMetrixAir>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Glucose == y.Glucose
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
