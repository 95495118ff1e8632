/*
 * Reads named app-state values back from the SavedState table and turns the stored text into typed
 * values. The constructor loads every row once into an in-memory list, so rows written after that
 * are not seen by this instance. Each getter looks up its key as Prefix plus name, then parses the
 * text. Scalar getters return 0, false or an empty string when the key is missing. Arrays split on
 * commas, string arrays on "|||", and byte arrays and serialized objects come from Base64 text.
 */
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Persistance
{
    /// <summary>
    /// Wrapped nach <see cref="IDbConnection"/> load functions that is used in the app 
    /// </summary>
    public class DatabaseLoader : ILoader
    {
        // The DB connection
        IDbConnection _connection;
        // Saved state
        List<SavedState> _savedState = new List<SavedState>();

        /// <summary>
        /// Prepended to every name on lookup, so it must match the prefix used when the values were
        /// written.
        /// </summary>
        public string Prefix { get; set; } = string.Empty;

        /// <summary>
        /// Set the connection of the database when the object was created.
        /// </summary>
        /// <param name="connection"></param>
        public DatabaseLoader(IDbConnection connection)
        {
            // The connection is only read here; every getter works on the cached list.
            _connection = connection;

            // Fetch the values from the state.
            foreach (var x in _connection.Table<SavedState>())
            {
                _savedState.Add(x);
            }
        }

        /// <summary>
        /// Converts a value to a boolean
        /// </summary>
        private bool BooleanValue(string value)
        {
            // Null, empty, "0" and "false" in any letter case give false; any other text gives
            // true, for example "no" → true.
            return !(string.IsNullOrEmpty(value) || value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Gets an array as a string list
        /// </summary>
        private string[] GetArray(string name)
        {
            var value = _savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value;
            
            
            if(value != null)
            {
                // Empty entries are dropped, so "1,,2" gives two elements, ["1","2"].
                return value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }

            return new string[0];
        }

        /// <see cref="ILoader.GetBool(string)"/>
        public bool GetBool(string name)
        {
            var value = _savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value;
            // A missing key yields null, which gives false.
            return BooleanValue(value);
        }

        /// <see cref="ILoader.GetBoolArray(string)"/>
        public bool[] GetBoolArray(string name)
        {
            return GetArray(name).Select(BooleanValue).ToArray();
        }

        /// <see cref="ILoader.GetInt(string)"/>
        public int GetInt(string name)
        {
            // A missing key and unparsable text both give 0, the same result as a stored "0"; use
            // ContainsKey to tell them apart.
            if(!int.TryParse(_savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value, out int value))
            {
                return 0;
            }

            return value;

        }

        /// <see cref="ILoader.GetIntArray(string)"/>
        public int[] GetIntArray(string name)
        {
            // Unlike GetInt, a non-numeric entry here makes Convert.ToInt32 throw a
            // FormatException instead of giving 0.
            return GetArray(name).Select(value => Convert.ToInt32(value)).ToArray();
        }

        /// <see cref="ILoader.GetLong(string)"/>
        public long GetLong(string name)
        {
            if(!long.TryParse(_savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value, out long value))
            {
                return 0;
            }

            return value;

        }

        /// <see cref="ILoader.GetLongArray(string)"/>
        public long[] GetLongArray(string name)
        {
            return GetArray(name).Select(value => Convert.ToInt64(value)).ToArray();
        }

        /// <see cref="ILoader.GetFloat(string)"/>
        public float GetFloat(string name)
        {
            // Parsed with the current culture, while GetFloatArray parses with the invariant
            // culture.
            if (!float.TryParse(_savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value, out float value))
            {
                return 0;
            }

            return value;
        }

        /// <see cref="ILoader.GetFloatArray(string)"/>
        public float[] GetFloatArray(string name)
        {
            // Each entry is read as a double with the invariant culture, then narrowed to float.
            return GetArray(name).Select(value => (float)Convert.ToDouble(value, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <see cref="ILoader.GetDouble(string)"/>
        public double GetDouble(string name)
        {
            // Parsed with the current culture; missing or unparsable text gives 0.
            if (!double.TryParse(_savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value, out double value))
            {
                return 0;
            }

            return value;
        }

        /// <see cref="ILoader.GetDoubleArray(string)"/>
        public double[] GetDoubleArray(string name)
        {
            return GetArray(name).Select(value => Convert.ToDouble(value, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <see cref="ILoader.GetString(string)"/>
        public string GetString(string name)
        {
            // A missing key and a stored null both give an empty string.
            return _savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value ?? string.Empty;
        }

        /// <see cref="ILoader.GetStringArray(string)"/>
        public string[] GetStringArray(string name)
        {
            var value = _savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value;

            if (value != null)
            {
                // Empty entries are kept, so "a||||||b" gives ["a","","b"], and a stored empty
                // string gives one empty element.
                return value.Split(new[] { "|||" }, StringSplitOptions.None);
            }

            return new string[0];
        }

        /// <see cref="ILoader.ContainsKey(string)"/>
        public bool ContainsKey(string name)
        {
            // True whenever a row with this key exists, even if its value is null.
            return _savedState.Any(a => a.Id == Prefix + name);
        }

        /// <see cref="ILoader.GetByteArray(string)"/>
        public byte[] GetByteArray(string name)
        {
            string value = _savedState.FirstOrDefault(a => a.Id == Prefix + name)?.Value;

            // Null and empty values give an empty array; other text that is not valid Base64 makes
            // FromBase64String throw.
            if (!string.IsNullOrEmpty(value))
            { 
                return Convert.FromBase64String(value);
            }

            return new byte[0];

        }

        /// <see cref="ILoader.GetBilling(string)"/>
        public Billing GetBilling(string name)
        {
            return GetSerializable<Billing>(name);
        }

        /// <see cref="ILoader.GetBillingArray(string)"/>
        public Billing[] GetBillingArray(string name)
        {
            // Returns an empty array for every name; stored data is not read.
            return new Billing[0];
        }

        /// <see cref="ILoader.GetSerializable{T}(string)"/>
        public T GetSerializable<T>(string name)
        {
            // A missing key passes an empty byte array to the deserializer.
            return BinarySerializer.Deserialize<T>(GetByteArray(name));
        }
    }
}
