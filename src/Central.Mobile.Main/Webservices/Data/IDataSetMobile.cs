using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Central.Mobile.Main.Webservices.Data {
    /// <summary>
    /// This class is the mobile form of DataSetCentral. It holds a list of tables and
    /// provides basic functionality for accessing tables and columns, as well as 
    /// adding and removing rows.
    /// </summary>
    public interface IDataSetMobile {
        /// <summary>
        /// A list containing all tables.
        /// </summary>
        List<DataTableMobile> Tables { get; }

        /// <summary>
        /// This indexer returns a DataTableMobile based on its table name.
        /// </summary>
        DataTableMobile this[string tableName] { get; }

        /// <summary>
        /// <para>Determines whether the dataset has a table of a given name.</para>
        /// <para>Does a string comparison without regard for case.</para>
        /// </summary>
        /// <param name="tableName">The table name to look for.</param>
        /// <returns>Whether the table is found.</returns>
        bool HasTable(string tableName);

        /// <summary>
        /// This method adds a table with no rows.
        /// </summary>
        /// <param name="tableName">The name of the table to add.</param>
        /// <param name="columns">An array of DataColumnMobiles, signifying the columns of the table to add.</param>
        void AddEmptyTable(string tableName, params DataColumnMobile[] columns);

        /// <summary>
        /// This function adds a row to a given table.
        /// </summary>
        /// <param name="table">The name of the table to add to.</param>
        /// <param name="row">The DataRowMobile of the row to add.</param>
        void AddRow(string table, DataRowMobile row);

        /// <summary>
        /// <para>Updates the row in the dataset with the same id as the one given, 
        /// including every entry of the row given.</para>
        /// <para>The entries of the given row that it does not contain receive empty strings 
        /// in updated version.</para>
        /// </summary>
        /// <param name="table">The name of the table to update.</param>
        /// <param name="row">The DataRowMobile of the row to update. Gives the ID to look for and the entries to replace that row with.</param>
        void UpdateRow(string table, DataRowMobile row);

        /// <summary>
        /// This method removes a column from all rows of a given table.
        /// </summary>
        /// <param name="table">The name of the table in which to remove the column.</param>
        /// <param name="columnName">The name of the column to remove.</param>
        void RemoveColumn(string table, string columnName);

        /// <summary>
        /// This function removes all rows in a table fulfilling the predExpr predicate.
        /// </summary>
        /// <param name="tableName">The name of the table in which to remove rows.</param>
        /// <param name="predExpr">A predicate expression. Rows which fulfill that expression are removed.</param>
        /// <returns>True if and only if a row was removed.</returns>
        bool RemoveRows(string tableName, Expression<Func<DataRowMobile, bool>> predExpr);

        /// <summary>
        /// This function changes the value in a single cell.
        /// </summary>
        /// <param name="table">The name of the table to modify.</param>
        /// <param name="row">The row to modify. Starts at 0.</param>
        /// <param name="column">The column of the row to modify.</param>
        /// <param name="value">The value to insert into that cell. Is formatted to a string before insertion using default toString() rules.</param>
        void SetCell(string table, int row, string column, object value);

        /// <summary>
        /// This function gets the contents of the dataset in format similar 
        /// to the Xml format used by the Central webservices.
        /// </summary>
        /// <returns>The dataset in the Central webservice format, in a string.</returns>
        string GetXml();

        /// <summary>
        /// This function determines whether a given table has at least one row.
        /// </summary>
        /// <param name="tableIndex">The index of the table to check. Starts at 0;
        /// it defaults to 0 to give a default table.</param>
        /// <returns>True if that table has at least one row.</returns>
        bool TableHasRows(int tableIndex = 0);

        /// <summary>
        /// This function determines whether a given table has at least one row.
        /// </summary>
        /// <param name="tableName">The name of the table to check.</param>
        /// <returns>True if that table has at least one row.</returns>
        bool TableHasRows(string tableName);
    }
}
