/*
 * Puts sqlite-net's TableQuery<T> behind ITableQuery<T>. The shaping calls (Where, OrderBy,
 * ThenBy, Skip, Take) each wrap the library's new query in a new wrapper, so calls chain and
 * nothing runs until Count, First, ElementAt or enumeration executes the SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SQLite;

namespace Central.Mobile.Main.Database
{
    public class SQLiteNetTableQuery<T> : ITableQuery<T>
    {
        private readonly TableQuery<T> _query;

        public SQLiteNetTableQuery(TableQuery<T> query)
        {
            _query = query;
        }

        public int Count() => _query.Count();
        public int Count(Expression<Func<T, bool>> predExpr) => _query.Count(predExpr);
        public T ElementAt(int index) => _query.ElementAt(index);
        /// <summary>
        /// First throws when no row matches; FirstOrDefault returns default instead, which is null
        /// for class rows.
        /// </summary>
        public T First() => _query.First();
        public T FirstOrDefault() => _query.FirstOrDefault();
        public IEnumerator<T> GetEnumerator() => _query.GetEnumerator();
        public ITableQuery<T> OrderBy<TValue>(Expression<Func<T, TValue>> orderExpr) => new SQLiteNetTableQuery<T>(_query.OrderBy(orderExpr));
        public ITableQuery<T> OrderByDescending<TValue>(Expression<Func<T, TValue>> orderExpr) => new SQLiteNetTableQuery<T>(_query.OrderByDescending(orderExpr));
        public ITableQuery<T> Skip(int n) => new SQLiteNetTableQuery<T>(_query.Skip(n));
        public ITableQuery<T> Take(int n) => new SQLiteNetTableQuery<T>(_query.Take(n));
        /// <summary>
        /// ThenBy and ThenByDescending add a secondary key, so they follow an OrderBy in the chain.
        /// </summary>
        public ITableQuery<T> ThenBy<TValue>(Expression<Func<T, TValue>> orderExpr) => new SQLiteNetTableQuery<T>(_query.ThenBy(orderExpr));
        public ITableQuery<T> ThenByDescending<TValue>(Expression<Func<T, TValue>> orderExpr) => new SQLiteNetTableQuery<T>(_query.ThenByDescending(orderExpr));
        public ITableQuery<T> Where(Expression<Func<T, bool>> predExpr) => new SQLiteNetTableQuery<T>(_query.Where(predExpr));
    }
}
