/*
 * Shows the current state of a TimeTracker built from the context's workflow object during
 * PreInitialise. It exposes the state's name, start and end, and a duration that is rounded up to
 * a configured minute increment and written out in words. None of the getters work before
 * PreInitialise has run.
 */
using System;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Utilities.TimeTrack;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class TimeTrackInfoViewElementBehaviour : ViewElementBehaviour
	{
        private TimeTracker _timeTracker;

        protected override void PreInitialise()
	    {
            _timeTracker = new TimeTracker(Context.GetWorkflowObject());
	    }

        public override bool ShouldShow()
        {
            return true;
        }

        public string GetCurrentState()
        {
            return _timeTracker.CurrentState.DisplayName;
        }

	    public DateTime GetCurrentPeriodStart()
	    {
	        return _timeTracker.CurrentState.StartTime;
	    }

	    public DateTime GetCurrentPeriodEnd()
	    {
	        return _timeTracker.CurrentState.EndTime;
	    }

        public string GetCurrentPeriodDuration()
        {
            int periodIncrement = 1;
            // The increment is read from the global config key formed from the workflow plus
            // ".billingMinuteIncrement".
            int.TryParse(Services.GlobalConfig[_timeTracker.Workflow + ".billingMinuteIncrement"], out periodIncrement);
            var roundedDuration = TimeSpan.FromMinutes(_timeTracker.CurrentState.Duration.TotalMinutes.RoundUpMinutes(periodIncrement));

            // A rounded duration of 75 minutes gives "1 hour and 15 minutes". One of 45 minutes
            // takes the branch below and gives "45 minutes".
            var hours = (int)roundedDuration.TotalHours;
            var h  = hours == 1 ? "hour" : "hours";
            var m  = roundedDuration.Minutes == 1 ? "minute" : "minutes";

            if (hours > 0)
            {
                return $"{hours} {h} and {roundedDuration.Minutes} {m}";
            }

            return $"{roundedDuration.TotalMinutes} {m}";
        }
    }
}
