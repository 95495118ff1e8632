/*
 * A table in a dataset, holding its column and row lists. Adding, updating and removing rows are
 * passed to the owning dataset by TableName, so TableName must be set and must match a table
 * there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;

namespace Central.Mobile.Main.Webservices.Data
{
    [System.Diagnostics.DebuggerDisplay("DataTableMobile: {TableName}")]
    public class DataTableMobile
    {
        private IDataSetMobile _dataSet;

        public DataTableMobile(IDataSetMobile dataset)
        {
            _dataSet = dataset;
            MColumns = new List<DataColumnMobile>();
            MRows = new List<DataRowMobile>();
        }

        public String TableName { get; set; }
        public List<DataColumnMobile> MColumns { get; set; }

        public List<DataRowMobile> MRows { get; set; }

        /// <summary>
        /// Each access wraps the live list in a new read-only view without copying it, so the view
        /// reflects later changes.
        /// </summary>
        public ReadOnlyCollection<DataColumnMobile> Columns => new ReadOnlyCollection<DataColumnMobile>(MColumns);

        public ReadOnlyCollection<DataRowMobile> Rows => new ReadOnlyCollection<DataRowMobile>(MRows);

        public bool HasColumn(string columnName)
        {
            if (columnName == null)
                return false;

            foreach (var column in Columns)
            {
                if (String.Equals(column.ColumnName, columnName, System.StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Values fill cells in argument order, which must follow Columns. The row is stored
        /// through the dataset, not added to MRows here.
        /// </summary>
        public void AddRow(params Object[] items)
        {
            DataRowMobile row = new DataRowMobile(this);
            foreach (Object item in items)
                row.Cells.Add(item);
            AddRow(row);
        }

        public void AddRow(DataRowMobile row)
        {
            _dataSet.AddRow(TableName, row);
        }

        public void UpdateRow(DataRowMobile row)
        {
            _dataSet.UpdateRow(TableName, row);
        }

        /// <summary>
        /// The predicate is passed as an expression tree to the dataset.
        /// </summary>
        public bool RemoveRows(Expression<Func<DataRowMobile, bool>> predExpr)
        {
            return _dataSet.RemoveRows(TableName, predExpr);
        }
    }
}
