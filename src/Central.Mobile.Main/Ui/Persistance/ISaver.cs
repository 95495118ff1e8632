/*
 * Declares a writer that stores values under a name: each Put method takes a name and a value, for
 * bool, int, long, float, double and string, their arrays, raw bytes, Billing objects, and any
 * type through one generic method.
 */
using Central.Mobile.Main.Model;

namespace Central.Mobile.Main.Ui.Persistance {
    public interface ISaver {
        string Prefix { get; set; }
        void PutBool(string name, bool value);
        void PutBoolArray(string name, bool[] value);
        void PutInt(string name, int value);
        void PutIntArray(string name, int[] value);
        void PutLong(string name, long value);
        void PutLongArray(string name, long[] value);
        void PutFloat(string name, float value);
        void PutFloatArray(string name, float[] value);
        void PutDouble(string name, double value);
        void PutDoubleArray(string name, double[] value);
        void PutString(string name, string value);
        void PutStringArray(string name, string[] value);
        void PutByteArray(string name, byte[] value);
        void PutBilling(string name, Billing value);
        void PutBillingArray(string name, Billing[] value);

        /// <summary>
        /// Unlike the typed methods, this accepts any T, so each implementation decides how such a
        /// value is stored.
        /// </summary>
        void PutSerializable<T>(string name, T value);
    }
}
