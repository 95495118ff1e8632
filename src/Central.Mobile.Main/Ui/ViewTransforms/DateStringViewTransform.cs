/*
 * Shows a date as "Yesterday", "Today" or "Tomorrow" relative to the device's current day, and
 * otherwise in the current culture's short date pattern. It relies on DateViewTransform to convert
 * the input to the user's local date.
 */
using System;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class DateStringViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "datestring";
        }

        private DateViewTransform _dvt = new DateViewTransform();

        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            var convertedTransformOutput = _dvt.ConvertTo(input, wfObject);

            // DateViewTransform already returns null for years before 1800; the check below
            // applies the same bound.
            if (convertedTransformOutput == null)
            {
                return null;
            }

            var date = (DateTime)convertedTransformOutput;

            if (date.Year < 1800)
            {
                return null;
            }

            // The comparison is against DateTime.Today, the device's local day, while the input
            // was converted with ToUserLocalTime.
            if (date.Date == DateTime.Today.AddDays(-1))
            {
                return "Yesterday";
            }

            if (date.Date == DateTime.Today)
            {
                return "Today";
            }

            if (date.Date == DateTime.Today.AddDays(1))
            {
                return "Tomorrow";
            }

            // "d" is the culture's short date pattern, so the order and separators follow the
            // current culture.
            return date.ToString("d", System.Globalization.CultureInfo.CurrentCulture).Trim();
        }

        public bool EnforceStringReturn()
        {
            return false;
        }
    }
}
