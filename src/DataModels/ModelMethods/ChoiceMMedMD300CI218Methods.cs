using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class ChoiceMMedMD300CI218Methods : BaseModelMethods<ChoiceMMedMD300CI218>
    {
        public bool HasItemWithDate(ChoiceMMedMD300CI218 y)
        {
            lock (dbLock)
            {
                // Duplicate when time, SpO2, pulse and serial all match, so a device resending
                // stored readings adds no new rows.
                return Conn.GetAllWithChildren<ChoiceMMedMD300CI218>(x => x.CaptureDateTime == y.CaptureDateTime 
                && x.SPo2 == y.SPo2
                && x.Pulse == y.Pulse
                && x.SerialNumber == y.SerialNumber, true).Count > 0;
            }
        }
    }
}
