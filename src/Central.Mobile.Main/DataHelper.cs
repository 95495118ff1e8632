/*
 * Declares an abstract source of empty IDataSetMobile objects for subclasses.
 */
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main
{
    public abstract class DataHelper
    {
        public abstract IDataSetMobile GetEmptyDataset();
    }
}
