using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class BLEPairedDeviceMethods : BaseModelMethods<BLEPairedDevice>
    {
        public bool HasItemWithBLEDeviceType(string y)
        {
            lock (dbLock)
            {
                // True if any paired device record has this exact type string; comparison is
                // case-sensitive.
                return Conn.GetAllWithChildren<BLEPairedDevice>(x => x.bleDeviceType == y, true).Count > 0;
            }
        }
    }
}
