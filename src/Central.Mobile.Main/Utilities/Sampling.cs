/*
 * Turns the rows of one table in an IDataSource into typed rows of one to six columns. Each
 * overload asks the source for the table's row count. It then calls Lookup once per requested
 * column for every row index from zero up and collects the results in row order. A table with no
 * rows gives an empty list. Each column's value is whatever Lookup returns for that column's type
 * argument.
 */
using System.Collections.Generic;
using System.Linq;

namespace Central.Mobile.Main
{
    public static class DataSourceSampler
    {
        /// <summary>
        /// Builds one Row per index, with Value1 taken from columnName1; for three rows the result
        /// has three entries in index order 0, 1, 2.
        /// </summary>
        public static List<Row<T1>> GetValueList<T1>(string tableName, IDataSource dataSource, string columnName1)
        {
            var valueList = new List<Row<T1>>();

            // The row count is read once, before the loop, so rows the source gains or loses
            // during the loop are not picked up. A source such as TaskWorkLogDataSource reports 1
            // for any table, which gives a single-entry list.
            var rowCount = dataSource.GetRowCount(tableName);
            for (int i = 0; i < rowCount; i++)
            {
                var row = new Row<T1>
                {
                    Value1 = dataSource.Lookup<T1>(tableName, columnName1, i),
                };
                valueList.Add(row);
            }

            return valueList;
        }

        /// <summary>
        /// Same pattern with two columns: each row index costs two Lookup calls, so 10 rows mean 20
        /// calls, made column by column within a row.
        /// </summary>
        public static List<Row<T1, T2>> GetValueList<T1, T2>(string tableName, IDataSource dataSource, string columnName1, string columnName2)
        {
            var valueList = new List<Row<T1, T2>>();

            var rowCount = dataSource.GetRowCount(tableName);
            for (int i = 0; i < rowCount; i++)
            {
                var row = new Row<T1, T2>
                {
                    Value1 = dataSource.Lookup<T1>(tableName, columnName1, i),
                    Value2 = dataSource.Lookup<T2>(tableName, columnName2, i),
                };
                valueList.Add(row);
            }

            return valueList;
        }

        /// <summary>
        /// Three-column form; every Lookup for a row uses the same index i, which keeps the values
        /// of one Row aligned to one source row.
        /// </summary>
        public static List<Row<T1, T2, T3>> GetValueList<T1, T2, T3>(string tableName, IDataSource dataSource, string columnName1, string columnName2, string columnName3)
        {
            var valueList = new List<Row<T1, T2, T3>>();

            var rowCount = dataSource.GetRowCount(tableName);
            for (int i = 0; i < rowCount; i++)
            {
                var row = new Row<T1, T2, T3>
                {
                    Value1 = dataSource.Lookup<T1>(tableName, columnName1, i),
                    Value2 = dataSource.Lookup<T2>(tableName, columnName2, i),
                    Value3 = dataSource.Lookup<T3>(tableName, columnName3, i),
                };
                valueList.Add(row);
            }

            return valueList;
        }

        /// <summary>
        /// Four-column form; if Lookup throws for any column, the whole call ends with that
        /// exception and no partial list is returned.
        /// </summary>
        public static List<Row<T1, T2, T3, T4>> GetValueList<T1, T2, T3, T4>(string tableName, IDataSource dataSource, string columnName1, string columnName2, string columnName3, string columnName4)
        {
            var valueList = new List<Row<T1, T2, T3, T4>>();

            var rowCount = dataSource.GetRowCount(tableName);
            for (int i = 0; i < rowCount; i++)
            {
                var row = new Row<T1, T2, T3, T4>
                {
                    Value1 = dataSource.Lookup<T1>(tableName, columnName1, i),
                    Value2 = dataSource.Lookup<T2>(tableName, columnName2, i),
                    Value3 = dataSource.Lookup<T3>(tableName, columnName3, i),
                    Value4 = dataSource.Lookup<T4>(tableName, columnName4, i),
                };
                valueList.Add(row);
            }

            return valueList;
        }

        /// <summary>
        /// Five-column form, built the same way; if a column name is repeated, the same cell is
        /// looked up twice.
        /// </summary>
        public static List<Row<T1, T2, T3, T4, T5>> GetValueList<T1, T2, T3, T4, T5>(string tableName, IDataSource dataSource, string columnName1, string columnName2, string columnName3, string columnName4, string columnName5)
        {
            var valueList = new List<Row<T1, T2, T3, T4, T5>>();

            var rowCount = dataSource.GetRowCount(tableName);
            for (int i = 0; i < rowCount; i++)
            {
                var row = new Row<T1, T2, T3, T4, T5>
                {
                    Value1 = dataSource.Lookup<T1>(tableName, columnName1, i),
                    Value2 = dataSource.Lookup<T2>(tableName, columnName2, i),
                    Value3 = dataSource.Lookup<T3>(tableName, columnName3, i),
                    Value4 = dataSource.Lookup<T4>(tableName, columnName4, i),
                    Value5 = dataSource.Lookup<T5>(tableName, columnName5, i),
                };
                valueList.Add(row);
            }

            return valueList;
        }

        /// <summary>
        /// Six-column form and the widest overload in this class; Value1 to Value6 follow
        /// columnName1 to columnName6 in order.
        /// </summary>
        public static List<Row<T1, T2, T3, T4, T5, T6>> GetValueList<T1, T2, T3, T4, T5, T6>(string tableName, IDataSource dataSource, string columnName1, string columnName2, string columnName3, string columnName4, string columnName5, string columnName6)
        {
            var valueList = new List<Row<T1, T2, T3, T4, T5, T6>>();

            var rowCount = dataSource.GetRowCount(tableName);
            for (int i = 0; i < rowCount; i++)
            {
                var row = new Row<T1, T2, T3, T4, T5, T6>
                {
                    Value1 = dataSource.Lookup<T1>(tableName, columnName1, i),
                    Value2 = dataSource.Lookup<T2>(tableName, columnName2, i),
                    Value3 = dataSource.Lookup<T3>(tableName, columnName3, i),
                    Value4 = dataSource.Lookup<T4>(tableName, columnName4, i),
                    Value5 = dataSource.Lookup<T5>(tableName, columnName5, i),
                    Value6 = dataSource.Lookup<T6>(tableName, columnName6, i),
                };
                valueList.Add(row);
            }

            return valueList;
        }
    }
}
