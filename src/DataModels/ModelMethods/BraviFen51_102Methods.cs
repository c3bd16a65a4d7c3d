using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class BraviFen51_102Methods : BaseModelMethods<BraviFen51_102>
    {
        public bool HasItemWithDate(BraviFen51_102 y)
        {
            lock (dbLock)
            {
                // Weight is a double, compared exactly; isLBS is not part of the match.
                return Conn.GetAllWithChildren<BraviFen51_102>(x => x.CaptureDateTime == y.CaptureDateTime
                && x.Weight == y.Weight
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
