/*
 * Converts a DateTime input to the user's local time and formats it as day, month, year and
 * 12-hour time, or returns null for years before 1800.
 */
using System;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class DateTimeViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "datetime";
        }

        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            var date = ((DateTime)input).ToUserLocalTime();
            if (date.Year < 1800)
            {
                return null;
            }

            // The day-first order is fixed. "/" and ":" become the culture's separators and tt its
            // AM/PM designator, and Trim removes the trailing space when that designator is empty.
            return date.ToString("dd/MM/yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture).Trim();
        }

        public bool EnforceStringReturn()
        {
            return false;
        }
    }
}
