/*
 * A table column with a name and an optional type; ToString and the debugger display show the
 * name.
 */
using System;

namespace Central.Mobile.Main.Webservices.Data
{
    [System.Diagnostics.DebuggerDisplay("DataColumnMobile: {ColumnName}")]
    public class DataColumnMobile
    {
        public DataColumnMobile()
        {
        }

        public DataColumnMobile(string name)
        {
            ColumnName = name;
        }

        public DataColumnMobile(string name, Type type)
        {
            ColumnName = name;
            ColumnType = type;
        }

        public string ColumnName { get; set; }
        /// <summary>
        /// Get-only, so only the (name, type) constructor sets it; other constructors leave it
        /// null.
        /// </summary>
        public Type ColumnType { get; }

        public override string ToString()
        {
            return ColumnName;
        }
    }
}
