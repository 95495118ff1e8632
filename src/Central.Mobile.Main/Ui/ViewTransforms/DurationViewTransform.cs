/*
 * Turns a count of minutes into text such as "25 Hours 5 Minutes", using the split from
 * DateHelpers.GetDuration and folding days into hours.
 */
using System;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewTransforms
{
    class DurationViewTransform : IViewTransform
    {
        public string GetTransformName()
        {
            return "duration";
        }

        public object ConvertTo(object input, IWorkflowObject wfObject)
        {
            // If parsing fails, mins stays 0, so non-numeric input gives "0 Minutes" just as "0"
            // does.
            Int32.TryParse(input.ToString(), out int mins);
            if (mins == 0)
            {
                return "0 Minutes";
            }
            DateHelpers.Duration durationObj = DateHelpers.GetDuration(mins);
                        
            // If GetDuration splits 1505 into 1 day, 1 hour and 5 minutes, this gives 25 hours.
            int hours = (durationObj.Days * 24) + durationObj.Hrs;

            string hourStr = string.Empty;
            if (hours == 1)
            {
                hourStr = "1 Hour";
            }
            else if (hours > 1)
            {
                hourStr = hours.ToString() + " Hours";
            }

            string minsStr = string.Empty;

            //only show miinutes if greater than 0
            if (durationObj.Mins == 1)
            {
                minsStr = "1 Minute";
            }
            else if (durationObj.Mins > 1)
            {
                minsStr = durationObj.Mins.ToString() + " Minutes";
            }

            // With no minutes only the hour text is returned. With no hours the minutes appear
            // without a leading space, so an input with no whole hours gives just the minute text.
            if(minsStr == string.Empty)
            {
                return hourStr;
            }
            else
            {
                return hourStr + (hourStr==string.Empty ? "" : " ") + minsStr;
            }
        }

        public bool EnforceStringReturn()
        {
            return false;
        }
    }

}
