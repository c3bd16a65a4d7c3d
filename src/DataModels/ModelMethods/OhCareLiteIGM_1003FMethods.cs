using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class OhCareLiteIGM_1003FMethods : BaseModelMethods<OhCareLiteIGM_1003F>
    {
        public bool HasItemWithDate(OhCareLiteIGM_1003F y)
        {
            lock (dbLock)
            {
                // Duplicate when time, glucose and serial all match one stored reading.
                return Conn.GetAllWithChildren<OhCareLiteIGM_1003F>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Glucose == y.Glucose
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
