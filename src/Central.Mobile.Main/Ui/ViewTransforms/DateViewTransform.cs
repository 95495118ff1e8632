/*
 * Converts a DateTime input to the user's local time and keeps only the date, returning midnight
 * of that day or null for years before 1800.
 */
using System;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class DateViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "date";
        }

        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            var date = ((DateTime)input).ToUserLocalTime();
            if (date.Year < 1800)
            {
                return null;
            }

            return date.Date;
        }

        public bool EnforceStringReturn()
        {
            return false;
        }
    }
}
