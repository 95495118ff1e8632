/*
 * Maps a row index to the IDataSource that supplies that row's values.
 */
using System.Runtime.Serialization;

namespace Central.Mobile.Main
{
    [DataContract(IsReference = true)]
    [KnownType(typeof(ConstantDataSourceSource))]
    [KnownType(typeof(Ui.Checklists.SurveySection))]
    public abstract class DataSourceSource
    {
        public abstract IDataSource GetDataSource(int row);
    }

    /// <summary>
    /// Returns the same source for every row, including negative or out-of-range indexes, and
    /// returns null if it was built with null.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(TaskWorkLogDataSource))]
    public class ConstantDataSourceSource : DataSourceSource
    {
        public ConstantDataSourceSource(IDataSource source)
        {
            Source = source;
        }

        [DataMember]
        public IDataSource Source { get; set; }
        public override IDataSource GetDataSource(int row)
        {
            return Source;
        }
    }
}
