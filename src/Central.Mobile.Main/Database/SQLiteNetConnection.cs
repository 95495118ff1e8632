/*
 * Adapts one sqlite-net SQLiteConnection to the app's IDbConnection. Every member forwards
 * straight to the wrapped connection, except Table, which wraps the library query in
 * SQLiteNetTableQuery so callers only see ITableQuery. Closing or disposing this object closes or
 * disposes the underlying connection, which is what the using blocks elsewhere rely on.
 */
using System.Collections.Generic;
using SQLite;

namespace Central.Mobile.Main.Database
{
    public class SQLiteNetConnection : IDbConnection
    {
        private readonly SQLiteConnection _connection;

        /// <summary>
        /// The wrapper takes over the passed connection: its Dispose disposes that connection.
        /// </summary>
        public SQLiteNetConnection(SQLiteConnection connection)
        {
            _connection = connection;
        }

        public void CreateTable<T>() where T : new()
        {
            _connection.CreateTable<T>();
        }

        public T Get<T>(object primaryKey) where T : class, new()
        {
            return _connection.Get<T>(primaryKey);
        }

        public ITableQuery<T> Table<T>() where T : class, new()
        {
            // Each call starts a fresh query over the whole table; filters and ordering added
            // later through ITableQuery are turned into SQL by sqlite-net.
            return new SQLiteNetTableQuery<T>(_connection.Table<T>());
        }

        public void Delete<T>(object primaryKey) where T : new()
        {
            _connection.Delete<T>(primaryKey);
        }

        public void DropTable<T>() where T : new()
        {
            _connection.DropTable<T>();
        }

        public void Insert(object obj)
        {
            _connection.Insert(obj);
        }

        public void InsertOrReplace(object obj)
        {
            _connection.InsertOrReplace(obj);
        }

        public int Execute(string query, params object[] args)
        {
            return _connection.Execute(query, args);
        }

        public void BeginTransaction()
        {
            // The transaction belongs to this one connection, so Commit or Rollback must be called
            // on the same object.
            _connection.BeginTransaction();
        }

        public void Commit()
        {
            _connection.Commit();
        }

        public void Rollback()
        {
            _connection.Rollback();
        }

        public void Close()
        {
            _connection.Close();
        }

        public SQLiteCommand CreateCommand(string sqlQuery, params object[] parameters)
        {
            return _connection.CreateCommand(sqlQuery, parameters);
        }

        public List<SQLiteConnection.ColumnInfo> TableInfo(string tableName)
        {
            return _connection.GetTableInfo(tableName);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
