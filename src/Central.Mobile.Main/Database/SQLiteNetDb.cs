using System.IO;
using SQLite;

namespace Central.Mobile.Main.Database
{
    // The app's local database: one SQLite file in the app's data folder, opened through sqlite-net.
    public class SQLiteNetDb : ISQLite
    {
        private readonly string _path;

        public SQLiteNetDb(string path)
        {
            _path = path;
        }

        public IDbConnection GetConnection()
        {
            return new SQLiteNetConnection(new SQLiteConnection(_path));
        }

        public void DeleteDatabase()
        {
            File.Delete(_path);
        }
    }
}
