using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Model;
using static Central.Mobile.Main.Services;
using System;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Persistance
{
    /// <summary>
    /// Represents the storage of variables in the central database. These variables are used to save the state of the app when closing, or move to another tool
    /// </summary>
    public class DatabaseSaver : ISaver
    {
        /// <summary>
        /// The database connection that is made with Sqlite
        /// </summary>
        IDbConnection _connection;

        /// <summary>
        /// The prefix for variables
        /// </summary>
        public string Prefix { get; set; } = string.Empty;

        /// <summary>
        /// Set the connection of the database when the object was created.
        /// </summary>
        /// <param name="connection"></param>
        public DatabaseSaver(IDbConnection connection)
        {
            _connection = connection;
        }

        /// <see cref="ISaver.PutBool(string, bool)"/>
        public void PutBool(string name, bool value)
        {
            // bool.ToString() stores "True" or "False".
            PutString(name, value.ToString());
        }

        /// <see cref="ISaver.PutBoolArray(string, bool[])"/>
        public void PutBoolArray(string name, bool[] value)
        {
            // Elements are joined with commas, e.g. {true, false} becomes "True,False". An empty
            // array is stored as an empty string.
            PutString(name, string.Join(",", value));
        }

        /// <see cref="ISaver.PutInt(string, int)"/>
        public void PutInt(string name, int value)
        {
            PutString(name, value.ToString());
        }

        /// <see cref="ISaver.PutIntArray(string, int[])"/>
        public void PutIntArray(string name, int[] value)
        {
            PutString(name, string.Join(",", value));
        }

        /// <see cref="ISaver.PutLong(string, long)"/>
        public void PutLong(string name, long value)
        {
            PutString(name, value.ToString());
        }

        /// <see cref="ISaver.PutLongArray(string, long[])"/>
        public void PutLongArray(string name, long[] value)
        {
            PutString(name, string.Join(",", value));
        }

        /// <see cref="ISaver.PutFloat(string, float)"/>
        public void PutFloat(string name, float value)
        {
            PutString(name, value.ToString());
        }

        /// <see cref="ISaver.PutFloatArray(string, float[])"/>
        public void PutFloatArray(string name, float[] value)
        {
            // Each element uses the invariant culture, so a decimal comma from the device locale
            // cannot be mistaken for the separator. For example, {1.5f, 2f} becomes "1.5,2".
            PutString(name, string.Join(",", value.Select(v => v.ToString(CultureInfo.InvariantCulture))));
        }

        /// <see cref="ISaver.PutDouble(string, double)"/>
        public void PutDouble(string name, double value)
        {
            PutString(name, value.ToString());
        }

        /// <see cref="ISaver.PutDoubleArray(string, double[])"/>
        public void PutDoubleArray(string name, double[] value)
        {
            PutString(name, string.Join(",", value.Select(v => v.ToString(CultureInfo.InvariantCulture))));
        }

        /// <see cref="ISaver.PutString(string, string)"/>
        public void PutString(string name, string value)
        {

            // The row key is Prefix + name, so a later put under the same key overwrites the
            // earlier value. For example, Prefix "a." and name "x" give the key "a.x".
            _connection.InsertOrReplace(new SavedState
            {
                Id = Prefix + name,
                Value = value
            });
        }

        /// <see cref="ISaver.PutStringArray(string, string[])"/>
        public void PutStringArray(string name, string[] value)
        {

            // An empty array is stored as null rather than an empty string. Elements are joined
            // with "|||" so commas inside them survive, e.g. {"a", "b"} becomes "a|||b".
            _connection.InsertOrReplace(new SavedState
            {
                Id = Prefix + name,
                Value = value.Length == 0 ? null : string.Join("|||", value)
            });
        }

        /// <see cref="ISaver.PutByteArray(string, byte[])"/>
        public void PutByteArray(string name, byte[] value)
        {
            // Base64 lets raw bytes sit in the text Value column.
            _connection.InsertOrReplace(new SavedState
            {
                Id = Prefix + name,
                Value = Convert.ToBase64String(value)
            });
        }

        /// <see cref="ISaver.PutBilling(string, Billing)"/>
        public void PutBilling(string name, Billing value)
        {
            _connection.InsertOrReplace(new SavedState
            {
                Id = Prefix + name,
                Value = Convert.ToBase64String(BinarySerializer.Serialize(value))
            });
        }

        /// <see cref="ISaver.PutBillingArray(string, Billing[])"/>
        public void PutBillingArray(string name, Billing[] value)
        {
            // Nothing is written here, so any value already stored under this key stays as it was.
            Log.Error("DatabaseSaver", "PutBillingArray not supported in database saver, use PutSerializable with a list instead");
            return;
        }

        /// <see cref="ISaver.PutSerializable{T}(string, T)"/>
        public void PutSerializable<T>(string name, T value)
        {
            _connection.InsertOrReplace(new SavedState
            {
                Id = Prefix + name,
                Value = Convert.ToBase64String(BinarySerializer.Serialize(value))
            });
        }

        private void ClearKey(string name)
        {
            // Deletes only the row for the prefixed key. The id is passed as a bound parameter,
            // not spliced into the SQL.
            _connection.Execute("DELETE FROM saved_state WHERE id = ?", Prefix + name);
        }
    }
}
