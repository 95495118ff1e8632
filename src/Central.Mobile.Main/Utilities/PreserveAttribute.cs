/*
 * Defines an attribute for classes and structs that carries two settable boolean flags.
 */
using System;

namespace Central.Mobile.Main
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    class PreserveAttribute : Attribute
    {
        public bool Conditional
        {
            get;
            set;
        }
        public bool AllMembers { get; set; }
    }
}
