/*
 * Simple typed row containers holding one to six values as Value1 to Value6, all sharing the
 * non-generic Row base.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Webservices;

namespace Central.Mobile.Main
{
    /// <summary>
    /// Non-generic base that lets rows with different numbers and types of values be stored
    /// together as Row.
    /// </summary>
    public abstract class Row
    {
        private List<string> _names = new List<string>();
    }

    /// <summary>
    /// Each generic variant only adds public settable properties, so a row is filled by assigning
    /// Value1, Value2 and so on.
    /// </summary>
    public class Row<T1> : Row
    {
        public T1 Value1 { get; set; }
    }

    public class Row<T1, T2> : Row
    {
        public T1 Value1 { get; set; }
        public T2 Value2 { get; set; }
    }

    public class Row<T1, T2, T3> : Row
    {
        public T1 Value1 { get; set; }
        public T2 Value2 { get; set; }
        public T3 Value3 { get; set; }
    }

    public class Row<T1, T2, T3, T4> : Row
    {
        public T1 Value1 { get; set; }
        public T2 Value2 { get; set; }
        public T3 Value3 { get; set; }
        public T4 Value4 { get; set; }
    }

    public class Row<T1, T2, T3, T4, T5> : Row
    {
        public T1 Value1 { get; set; }
        public T2 Value2 { get; set; }
        public T3 Value3 { get; set; }
        public T4 Value4 { get; set; }
        public T5 Value5 { get; set; }
    }

    public class Row<T1, T2, T3, T4, T5, T6> : Row
    {
        public T1 Value1 { get; set; }
        public T2 Value2 { get; set; }
        public T3 Value3 { get; set; }
        public T4 Value4 { get; set; }
        public T5 Value5 { get; set; }
        public T6 Value6 { get; set; }
    }
}
