/*
 * Pairs a result value of type T with a list of errors; AddError and SetReturnValue return the
 * same instance so calls chain, and a value may be set alongside errors.
 */
using System.Collections.Generic;

namespace Central.Mobile.Main.Ui.Toolkit
{
    public class UiReturn<T>
    {
        public UiReturn()
        {
            Errors = new List<UiErrorValue>();
        }

        public List<UiErrorValue> Errors { get; }
        /// <summary>
        /// Derived rather than stored: adding any error, even a null one, makes this false.
        /// </summary>
        public bool Success => Errors.Count == 0;

        public UiErrorValue GetFirstError()
        {
            // Returns null instead of throwing when no error has been added.
            if (Errors == null || Errors.Count == 0)
            {
                return null;
            }

            return Errors[0];
        }

        public UiReturn<T> AddError(UiErrorValue error)
        {
            Errors.Add(error);
            return this;
        }

        public UiReturn<T> AddError(int errorCode, string errorName, string errorMessage)
        {
            Errors.Add(new UiErrorValue(errorCode, errorName, errorMessage));
            return this;
        }

        private T _returnValue;

        public UiReturn<T> SetReturnValue(T obj)
        {
            _returnValue = obj;
            return this;
        }

        public T GetReturnValue()
        {
            return _returnValue;
        }
    }
}
