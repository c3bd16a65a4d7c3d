using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class OneTouchMethods : BaseModelMethods<OneTouch>
    {
        public bool HasItemWithDate(OneTouch y)
        {
            lock (dbLock)
            {
                // Duplicate when time, glucose and serial all match one stored reading.
                return Conn.GetAllWithChildren<OneTouch>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Glucose == y.Glucose
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
