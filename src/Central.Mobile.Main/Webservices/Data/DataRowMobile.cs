/*
 * A table row that stores values positionally in Cells, aligned with its parent table's Columns
 * order. The name indexer maps a column name to that position using a case-insensitive,
 * current-culture comparison.
 */
using System.Collections.Generic;
using System;

namespace Central.Mobile.Main.Webservices.Data
{
    public class DataRowMobile
    {
        private DataTableMobile _parentTable;

        public DataRowMobile(DataTableMobile parent)
        {
            _parentTable = parent;
            Cells = new List<Object>();
        }

        public List<Object> Cells { get; set; }
        public DataTableMobile Table => _parentTable;

        public Object this[String name]
        {
            get
            {
                // Null is returned for a null name, an unknown column, or a column beyond the
                // filled cells, so these cases cannot be told apart.
                if (name == null)
                    return null;
                for (int a = 0; a < _parentTable.Columns.Count; a += 1)
                    if (String.Equals(_parentTable.Columns[a].ColumnName, name, StringComparison.CurrentCultureIgnoreCase))
                        return a < Cells.Count ? Cells[a] : null;
                return null;
            }
            set
            {
                if (name == null)
                    return;
                if (Cells == null)
                    Cells = new List<Object>(_parentTable.Columns.Count);

                // Pads Cells to the column count so every column index is valid. An unknown name
                // is then silently ignored.
                while (Cells.Count < _parentTable.Columns.Count)
                    Cells.Add(null);
                // Every column matching the name is assigned if names repeat.
                for (int a = 0; a < _parentTable.Columns.Count; a += 1)
                    if (String.Equals(_parentTable.Columns[a].ColumnName, name, StringComparison.CurrentCultureIgnoreCase))
                        Cells[a] = value;
            }
        }

        public T GetValue<T>(string aColumn, T aDefaultValue)
        {
            // The default is returned only for null. A value of another type, such as a boxed int
            // read as long, throws on the cast.
            if (this[aColumn] == null)
                return aDefaultValue;
            return (T)this[aColumn];
        }
    }
}
