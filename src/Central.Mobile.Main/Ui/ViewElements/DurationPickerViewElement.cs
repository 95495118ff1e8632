/*
 * A numeric entry for the behaviour's TimespanToShow. Each text change that parses is written back
 * through Edit, and text that doesn't parse leaves the value as it was.
 */
using System;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A duration typed as hours:minutes ("1:30") or as minutes ("90").
    public class DurationPickerViewElement : InputViewElement<DurationPickerViewElementBehaviour>
    {
        private readonly Entry _entry = new Entry { Placeholder = "h:mm", Keyboard = Keyboard.Numeric };

        protected override View CreateView()
        {
            _entry.TextChanged += (s, e) =>
            {
                var duration = Parse(e.NewTextValue);
                if (duration != null)
                {
                    Edit(() => Behaviour.TimespanToShow = duration.Value);
                }
            };
            return new StackLayout { Children = { TitleLabel, _entry } };
        }

        protected override void Fill()
        {
            _entry.IsEnabled = Behaviour.IsEditable;
            var duration = Behaviour.TimespanToShow;
            // Rewritten only when the text parses to a different value or not at all, so "90"
            // stays as typed rather than becoming "1:30".
            if (Parse(_entry.Text) != duration)
            {
                // Hours come from TotalHours, so a day or more stays in hours: 26 h 5 min shows as
                // "26:05".
                _entry.Text = $"{(int)duration.TotalHours}:{Math.Abs(duration.Minutes):00}";
            }
        }

        private static TimeSpan? Parse(string text)
        {
            var parts = (text ?? "").Trim().Split(':');
            // One part is whole minutes, so "90" gives 1:30. Two parts need minutes from 0 to 59,
            // so "1:75" is refused. Negative numbers and empty text give null.
            if (parts.Length == 1 && int.TryParse(parts[0], out var minutes) && minutes >= 0)
            {
                return TimeSpan.FromMinutes(minutes);
            }
            if (parts.Length == 2 && int.TryParse(parts[0], out var hours) && int.TryParse(parts[1], out minutes) && hours >= 0 && minutes >= 0 && minutes < 60)
            {
                return new TimeSpan(hours, minutes, 0);
            }
            return null;
        }
    }
}
