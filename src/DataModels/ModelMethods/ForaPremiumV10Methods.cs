using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class ForaPremiumV10Methods : BaseModelMethods<ForaPremiumV10>
    {
        public bool HasItemWithDate(ForaPremiumV10 y)
        {
            lock (dbLock)
            {
                // Duplicate when time, glucose and serial all match one stored reading.
                return Conn.GetAllWithChildren<ForaPremiumV10>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Glucose == y.Glucose
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
