/*
 * Chainable query over the mapped table for T. Where, OrderBy, ThenBy, Skip and Take each return a
 * query for further chaining, while Count, First, FirstOrDefault and ElementAt give results.
 * GetEnumerator lets callers iterate it with foreach, as LocalDb does for GlobalConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Central.Mobile.Main.Database
{
    public interface ITableQuery<T>
    {
        int Count();
        int Count(Expression<Func<T, bool>> predExpr);

        T ElementAt(int index);
        T First();
        T FirstOrDefault();

        IEnumerator<T> GetEnumerator();

        ITableQuery<T> OrderBy<TValue>(Expression<Func<T, TValue>> orderExpr);
        ITableQuery<T> OrderByDescending<TValue>(Expression<Func<T, TValue>> orderExpr);

        ITableQuery<T> Skip(int n);
        ITableQuery<T> Take(int n);

        ITableQuery<T> ThenBy<TValue>(Expression<Func<T, TValue>> orderExpr);
        ITableQuery<T> ThenByDescending<TValue>(Expression<Func<T, TValue>> orderExpr);

        ITableQuery<T> Where(Expression<Func<T, bool>> predExpr);
    }
}
