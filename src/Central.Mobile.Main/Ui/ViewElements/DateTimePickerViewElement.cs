/*
 * Shows a date picker and/or a time picker by PickerStyle, both filled from StartTime, or from the
 * current time while it is unset. A pick rebuilds StartTime from the visible picker and keeps,
 * from the old value, the part a hidden picker would supply. Clear sets StartTime back to null.
 */
using System;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A date and/or time by the behaviour's picker style; an optional one shows "(not set)" while empty and can be cleared.
    public class DateTimePickerViewElement : InputViewElement<DateTimePickerViewElementBehaviour>
    {
        private readonly DatePicker _date = new DatePicker();
        private readonly TimePicker _time = new TimePicker();
        private readonly Label _notSet = new Label { Text = "(not set)" };
        private readonly Button _clear = new Button { Text = "Clear" };

        protected override View CreateView()
        {
            _date.DateSelected += (s, e) => Picked();
            _time.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(TimePicker.Time))
                {
                    Picked();
                }
            };
            _clear.Clicked += (s, e) => Edit(() => Behaviour.StartTime = null);
            // Visibility is set only here, so a PickerStyle changed after creation doesn't swap
            // the pickers.
            _date.IsVisible = Behaviour.PickerStyle != PickerStyle.Time;
            _time.IsVisible = Behaviour.PickerStyle != PickerStyle.Date;
            return new StackLayout { Children = { TitleLabel, Row(_date, _time, _notSet, _clear) } };
        }

        private void Picked()
        {
            Edit(() =>
            {
                // For example, in Date style with an old value at 09:15, a newly picked date gives
                // that date plus 09:15. With nothing set, the current time supplies the missing
                // part.
                var old = Behaviour.StartTime ?? DateTime.Now;
                Behaviour.StartTime = (Behaviour.PickerStyle == PickerStyle.Time ? old.Date : _date.Date)
                    + (Behaviour.PickerStyle == PickerStyle.Date ? old.TimeOfDay : _time.Time);
            });
        }

        protected override void Fill()
        {
            var shown = Behaviour.StartTime ?? DateTime.Now;
            _date.Date = shown.Date;
            // Seconds are dropped, so only hours and minutes reach the time picker.
            _time.Time = new TimeSpan(shown.Hour, shown.Minute, 0);
            _date.IsEnabled = _time.IsEnabled = _clear.IsEnabled = Behaviour.IsEditable;
            _notSet.IsVisible = Behaviour.StartTime == null;
            _clear.IsVisible = Behaviour.Optional == Optional.Optional && Behaviour.StartTime != null;
        }
    }
}
