// Stand-in for the SQLiteNetExtensions package (not served by the registry): the three
// extension methods the app calls, done with plain sqlite-net. The app's models have no
// relationships, so "with children" is the row itself and `recursive` changes nothing.
using System.Linq.Expressions;
using SQLite;

namespace SQLiteNetExtensions.Extensions
{
    public static class ReadOperations
    {
        public static List<T> GetAllWithChildren<T>(this SQLiteConnection conn, Expression<Func<T, bool>> filter = null, bool recursive = false)
            where T : new()
        {
            var query = conn.Table<T>();
            return (filter == null ? query : query.Where(filter)).ToList();
        }
    }

    public static class WriteOperations
    {
        public static void InsertWithChildren(this SQLiteConnection conn, object element, bool recursive = false)
        {
            conn.Insert(element);
        }

        public static void InsertOrReplaceWithChildren(this SQLiteConnection conn, object element, bool recursive = false)
        {
            conn.InsertOrReplace(element);
        }
    }
}
