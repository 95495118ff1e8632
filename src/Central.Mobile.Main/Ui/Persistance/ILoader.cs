/*
 * Read access to persisted values by name. It covers scalars and arrays of bool, int, long, float,
 * double and string, plus byte arrays, Billing records and generic serializable types. ContainsKey
 * tests whether a name is present, and Prefix can be read and set.
 */
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Utilities;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Persistance
{
    public interface ILoader
    {
        string Prefix { get; set; }
        bool GetBool(string name);
        bool[] GetBoolArray(string name);
        int GetInt(string name);
        int[] GetIntArray(string name);
        long GetLong(string name);
        long[] GetLongArray(string name);
        float GetFloat(string name);
        float[] GetFloatArray(string name);
        double GetDouble(string name);
        double[] GetDoubleArray(string name);
        string GetString(string name);
        string[] GetStringArray(string name);
        bool ContainsKey(string name);
        byte[] GetByteArray(string name);
        Billing GetBilling(string name);
        Billing[] GetBillingArray(string name);
        T GetSerializable<T>(string name);
    }
}
