/*
 * Wraps a SQLite connection, using sqlite-net types, for LocalDb and DbUtils. It offers typed
 * table create, drop, get and delete, raw SQL execution and parameterised commands, explicit
 * transactions, and per-table column info for schema checks. It is disposable, and LocalDb opens
 * one per operation through ISQLite and disposes it.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Central.Mobile.Main.Database
{
    public interface IDbConnection : IDisposable
    {
        void CreateTable<T>()
            where T : new();

        T Get<T>(object primaryKey)
            where T : class, new();

        ITableQuery<T> Table<T>()
            where T : class, new();

        void Delete<T>(object primaryKey)
            where T : new();

        void DropTable<T>()
            where T : new();

        void Insert(object obj);

        
        void InsertOrReplace(object obj);

        int Execute(string query, params object[] args);

        void BeginTransaction();

        void Commit();

        void Rollback();

        void Close();

        SQLiteCommand CreateCommand(string sqlQuery, params object[] parameters);

        List<SQLiteConnection.ColumnInfo> TableInfo(string tableName);
    }
}
