/*
 * Read access to values bound to a view descriptor. Values come singly or as lists, each either
 * transformed or untransformed, and there are also per-table row counts and typed cell lookup by
 * table name, column name and row index.
 */
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Ui;

namespace Central.Mobile.Main
{
    public interface IDataSource
    {
        object GetValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType);
        object GetUntransformedValue(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType);
        List<object> GetValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType);
        List<object> GetUntransformedValueList(ViewDescriptor descriptor, ViewDescriptor.BindingType valueType);

        int GetRowCount(string tableName);
        T Lookup<T>(string tableName, string columnName, int row);
    }
}
