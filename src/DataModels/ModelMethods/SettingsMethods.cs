using System.Linq;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using System.Linq.Expressions;
using SQLiteNetExtensions.Extensions;

namespace RALNEVEX.DataModels.ModelMethods
{
    public class SettingsMethods : BaseModelMethods<Settings>
    {
        public Settings GetSettings()
        {
            lock (dbLock)
            {
                // Returns the first row only; null when the table is empty.
                var settings = Conn.GetAllWithChildren<Settings>(x => x.Id >= -1, true).FirstOrDefault();

                if (settings != null)
                {
                    return settings;
                }
                else
                {
                    return null;
                }
            }
        }
    }
}
