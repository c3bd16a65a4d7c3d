using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class BraviFenTS42BMethods : BaseModelMethods<BraviFenTS42B>
    {
        public bool HasItemWithDate(BraviFenTS42B y)
        {
            lock (dbLock)
            {
                // Value is compared exactly as a double together with source, unit, time and
                // serial.
                return Conn.GetAllWithChildren<BraviFenTS42B>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Value == y.Value
                && x.Source == y.Source
                && x.Unit == y.Unit
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
