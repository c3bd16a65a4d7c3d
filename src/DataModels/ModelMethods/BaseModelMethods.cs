using System;
using System.Collections.Generic;
using System.Linq;
using static RALNEVEX.Dal;
using SQLiteNetExtensions.Extensions;
using System.Linq.Expressions;
using RALNEVEX.DataModels.Models;

namespace RALNEVEX.DataModels.ModelMethods
{
    /// <summary>
    /// Shared data access for one table; every Conn call except the migration runs under dbLock.
    /// </summary>
    public class BaseModelMethods<T>
        where T : BaseModelProperties, new()
    {
        public void SaveChanges(T o)
        {
            lock (dbLock)
            {
                // Id 0 means never stored and is inserted; a known Id is replaced.
                if (o.Id == 0 || GetAllWithChildrenById(o.Id) == null)
                    InsertWithChildren(o);
                else
                    InsertOrReplaceWithChildren(o);
            }
        }

        public int DeleteById(int id)
        {
            lock (dbLock)
            {
                // If no row has this Id, null is passed to Delete.
                return Conn.Delete(GetAllWithChildrenById(id).FirstOrDefault());
            }
        }

        public T GetById(int id)
        {
            lock (dbLock)
            {
                return GetAllWithChildrenById(id).FirstOrDefault();
            }
        }

        /// <summary>
        /// Copies every row of T from the old database into the new one, keeping Ids; any exception
        /// ends the copy silently, leaving rows already copied.
        /// </summary>
        public void UpdateDatabaseByAppend(SQLite.SQLiteConnection oldDbConn, SQLite.SQLiteConnection newDbConn)
        {
            try
            {
                // Id >= -1 is the filter used here to select all rows.
                var objects = oldDbConn.GetAllWithChildren<T>(x => x.Id >= -1, true).ToList();

                foreach (var o in objects)
                {
                    if (o.Id == 0 || newDbConn.GetAllWithChildren<T>(y => y.Id == o.Id, true) == null)
                        newDbConn.InsertWithChildren(o, true);
                    else
                        newDbConn.InsertOrReplaceWithChildren(o, true);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public List<T> GetAll()
        {
            lock (dbLock)
            {
                return Conn.GetAllWithChildren<T>(x => x.Id >= -1, true).ToList();
            }
        }

        public List<T> GetAllPendingUploads()
        {
            lock (dbLock)
            {
                // Rows not yet marked uploaded, in whatever order the query returns.
                return Conn.GetAllWithChildren<T>(x => x.IsUploaded == false, true).ToList();
            }
        }

        List<T> GetAllWithChildrenById(int id) => Conn.GetAllWithChildren<T>(x => x.Id == id, true);
        void InsertWithChildren(T o) => Conn.InsertWithChildren(o, true);
        void InsertOrReplaceWithChildren(T o) => Conn.InsertOrReplaceWithChildren(o, true);

    }
}
