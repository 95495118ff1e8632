/*
 * Holds tables of typed cells in plain lists and converts them to and from ADO.NET DataSets for
 * the XML exchanged with the server. FromXml and FromDataSet copy columns and rows across, turning
 * DBNull into null. ToDataSet and GetXml go the other way: ColumnType chooses each column's type
 * and ToType converts each cell, so the written schema holds only types the XML can carry. The
 * editing methods find tables through the indexer, throw on an unknown table, and pad short rows
 * with nulls to the column count before storing them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;

namespace Central.Mobile.Main.Webservices.Data
{
    // Tables of typed cells (null for DBNull), read from and written as ADO.NET DataSet XML with its inline schema.
    // DateTime columns have DateTimeMode Unspecified and hold UTC.
    public class DataSetMobile : IDataSetMobile
    {
        /// <summary>
        /// Column types the DataSet XML can carry; ColumnType writes any other type as string.
        /// </summary>
        private static readonly HashSet<Type> XmlTypes = new HashSet<Type>
        {
            typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong),
            typeof(float), typeof(double), typeof(decimal), typeof(char), typeof(string), typeof(DateTime), typeof(TimeSpan), typeof(Guid), typeof(byte[]),
        };

        public string DataSetName { get; set; } = "NewDataSet";

        public List<DataTableMobile> Tables { get; } = new List<DataTableMobile>();

        /// <summary>
        /// An exact name match wins, else the first case-insensitive one, so "items" finds "Items"
        /// unless a table named exactly "items" exists; an unknown name gives null.
        /// </summary>
        public DataTableMobile this[string tableName] =>
            Tables.FirstOrDefault(t => t.TableName == tableName) ?? Tables.FirstOrDefault(t => string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Null XML gives a null dataset, not an empty one.
        /// </summary>
        public static DataSetMobile FromXml(string xml)
        {
            if (xml == null)
            {
                return null;
            }
            var ds = new DataSet();
            using (var reader = new StringReader(xml))
            {
                // The inline schema written by GetXml restores the column types; XML without a
                // schema reads every column as string.
                ds.ReadXml(reader);
            }
            return FromDataSet(ds);
        }

        public static DataSetMobile FromDataSet(DataSet ds)
        {
            var result = new DataSetMobile { DataSetName = ds.DataSetName };
            foreach (DataTable table in ds.Tables)
            {
                var mobile = new DataTableMobile(result) { TableName = table.TableName };
                mobile.MColumns.AddRange(table.Columns.Cast<DataColumn>().Select(c => new DataColumnMobile(c.ColumnName, c.DataType)));
                foreach (DataRow row in table.Rows)
                {
                    var r = new DataRowMobile(mobile);
                    // ItemArray keeps column order, so cell i belongs to column i.
                    r.Cells.AddRange(row.ItemArray.Select(v => v is DBNull ? null : v));
                    mobile.MRows.Add(r);
                }
                result.Tables.Add(mobile);
            }
            return result;
        }

        public DataSet ToDataSet()
        {
            var ds = new DataSet(string.IsNullOrEmpty(DataSetName) ? "NewDataSet" : DataSetName) { Locale = CultureInfo.InvariantCulture };
            foreach (var table in Tables)
            {
                var dt = ds.Tables.Add(table.TableName);
                for (var i = 0; i < table.MColumns.Count; i++)
                {
                    var col = dt.Columns.Add(table.MColumns[i].ColumnName, ColumnType(table, i));
                    if (col.DataType == typeof(DateTime))
                    {
                        // Unspecified writes the stored times without an offset, so they are not
                        // shifted; ToType has already dropped their kind.
                        col.DateTimeMode = DataSetDateTime.Unspecified;
                    }
                }
                foreach (var row in table.MRows)
                {
                    // Each column takes the row's cell at its index, converted to the column's
                    // type. A missing or null cell, or a null Cells list, becomes DBNull, and
                    // cells beyond the column count are dropped.
                    dt.Rows.Add(dt.Columns.Cast<DataColumn>()
                        .Select((c, i) => row.Cells != null && i < row.Cells.Count ? ToType(row.Cells[i], c.DataType) ?? DBNull.Value : DBNull.Value).ToArray());
                }
            }
            return ds;
        }

        public string GetXml()
        {
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                // The schema is written so the reader gets the column types back.
                ToDataSet().WriteXml(writer, XmlWriteMode.WriteSchema);
                return writer.ToString();
            }
        }

        public bool HasTable(string tableName)
        {
            return this[tableName] != null;
        }

        public void AddEmptyTable(string tableName, params DataColumnMobile[] columns)
        {
            // Any table of that name, in any letter case, is replaced, so this also empties an
            // existing table; null columns give a table with no columns.
            Tables.RemoveAll(t => string.Equals(t.TableName, tableName, StringComparison.OrdinalIgnoreCase));
            var table = new DataTableMobile(this) { TableName = tableName };
            table.MColumns.AddRange(columns ?? new DataColumnMobile[0]);
            Tables.Add(table);
        }

        public void AddRow(string table, DataRowMobile row)
        {
            var t = Table(table);
            // Padding only lengthens the row to the column count; a longer row is stored as it is.
            Pad(t, row);
            t.MRows.Add(row);
        }

        // The row itself if it is in the table, else the row with its "id"; added if there is none.
        public void UpdateRow(string table, DataRowMobile row)
        {
            var t = Table(table);
            Pad(t, row);
            if (t.MRows.Contains(row))
            {
                return;
            }
            // Ids are compared with Equals on the boxed cells, so an int 5 does not match a long
            // 5. A table without an id column, or a row with a null id, always gets the row
            // appended.
            var index = t.HasColumn("id") && row["id"] != null ? t.MRows.FindIndex(r => Equals(r["id"], row["id"])) : -1;
            if (index < 0)
            {
                t.MRows.Add(row);
            }
            else
            {
                // The matched row keeps its place and identity but takes a copy of the new cells,
                // so later changes to the passed row do not reach the table.
                t.MRows[index].Cells = new List<object>(row.Cells);
            }
        }

        public void RemoveColumn(string table, string columnName)
        {
            var t = Table(table);
            // The one index serves both the column list and the cells, which keeps them aligned;
            // rows too short to have that cell are left alone.
            var index = t.MColumns.FindIndex(c => string.Equals(c.ColumnName, columnName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return;
            }
            t.MColumns.RemoveAt(index);
            foreach (var row in t.MRows.Where(r => r.Cells != null && index < r.Cells.Count))
            {
                row.Cells.RemoveAt(index);
            }
        }

        public bool RemoveRows(string tableName, Expression<Func<DataRowMobile, bool>> predExpr)
        {
            // The expression is compiled on every call; the result is true when at least one row
            // was removed.
            return Table(tableName).MRows.RemoveAll(new Predicate<DataRowMobile>(predExpr.Compile())) > 0;
        }

        // The value takes the column's type where the column has one.
        public void SetCell(string table, int row, string column, object value)
        {
            var t = Table(table);
            // Example: for an int column, SetCell(t, 0, "qty", "7") stores 7 through ToType;
            // without a matching column or declared type the value is stored unchanged. A row
            // index out of range throws.
            var type = t.MColumns.FirstOrDefault(c => string.Equals(c.ColumnName, column, StringComparison.OrdinalIgnoreCase))?.ColumnType;
            t.MRows[row][column] = type == null ? value : ToType(value, type);
        }

        public bool TableHasRows(int tableIndex = 0)
        {
            // An index out of range gives false rather than throwing.
            return tableIndex >= 0 && tableIndex < Tables.Count && Tables[tableIndex].MRows.Count > 0;
        }

        public bool TableHasRows(string tableName)
        {
            // For an unknown table the comparison is null > 0, which is false.
            return this[tableName]?.MRows.Count > 0;
        }

        private DataTableMobile Table(string name)
        {
            return this[name] ?? throw new KeyNotFoundException($"The dataset has no table {name}");
        }

        private static void Pad(DataTableMobile table, DataRowMobile row)
        {
            // A null Cells list is replaced first, so every stored row has a list.
            row.Cells = row.Cells ?? new List<object>();
            while (row.Cells.Count < table.MColumns.Count)
            {
                row.Cells.Add(null);
            }
        }

        // The column's declared type, else that of its first value, else string.
        private static Type ColumnType(DataTableMobile table, int index)
        {
            var type = table.MColumns[index].ColumnType
                ?? table.MRows.Select(r => r.Cells != null && index < r.Cells.Count ? r.Cells[index] : null).FirstOrDefault(v => v != null && !(v is DBNull))?.GetType();
            // An enum is written as its underlying integer type.
            if (type != null && type.IsEnum)
            {
                type = Enum.GetUnderlyingType(type);
            }
            // Example: an undeclared column whose first non-null cell is 3.5 becomes double; a
            // column holding only nulls becomes string.
            return type != null && XmlTypes.Contains(type) ? type : typeof(string);
        }

        // Converts a cell to type (null for none); DateTimes become Unspecified, local ones converted to UTC first.
        private static object ToType(object value, Type type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            if (value is DateTime dateTime)
            {
                // Example: 10:00 Local at UTC+2 becomes 08:00 Unspecified; Utc and Unspecified
                // values only lose their kind.
                value = DateTime.SpecifyKind(dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime, DateTimeKind.Unspecified);
            }
            if (value.GetType() == type)
            {
                return value;
            }
            if (type == typeof(string))
            {
                // A DateTime becomes round-trip text without an offset, because its kind is now
                // Unspecified.
                return value is DateTime d ? d.ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (value is string s)
            {
                // A blank string becomes null, and so DBNull in the DataSet, for every non-string
                // target instead of failing to parse.
                if (string.IsNullOrWhiteSpace(s))
                {
                    return null;
                }
                if (type == typeof(Guid))
                {
                    return Guid.Parse(s);
                }
                if (type == typeof(byte[]))
                {
                    return Convert.FromBase64String(s);
                }
                if (type == typeof(TimeSpan))
                {
                    return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
                }
                // Example: "1" and "-3" give true and "0" gives false; "true" and "false" fall
                // through to ChangeType, which parses them.
                if (type == typeof(bool) && long.TryParse(s, out var n))
                {
                    return n != 0;
                }
                if (type == typeof(DateTime))
                {
                    // AdjustToUniversal turns a text with an offset into UTC; a text without one
                    // keeps its clock time.
                    return DateTime.SpecifyKind(DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), DateTimeKind.Unspecified);
                }
            }
            // Everything else goes through ChangeType, for example a long 5 into an int column; a
            // value that cannot be converted throws here.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
