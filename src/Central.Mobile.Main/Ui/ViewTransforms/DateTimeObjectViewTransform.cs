/*
 * Converts a DateTime input to the user's local time and returns it still as a DateTime, or null
 * for years before 1800. Input that is not a DateTime makes the cast throw.
 */
using System;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    public class DateTimeObjectViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "datetimeobject";
        }

        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            var date = ((DateTime)input).ToUserLocalTime();
            // Years before 1800 are treated as no date, for example a default DateTime value.
            if (date.Year < 1800)
            {
                return null;
            }

            return date;
        }

        public bool EnforceStringReturn()
        {
            return false;
        }
    }
}
