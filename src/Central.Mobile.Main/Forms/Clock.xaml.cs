/*
 * A popup page for clocking on or off, starting or ending a break, or adding a time log over a
 * date range. Init reads the current state from Services.Clock to set the status text and the
 * labels of the action buttons. Tapping an action button stores the chosen action in
 * _currentEvent, sets up the date/time picker for that action and fades the picker in. OK_Clicked
 * checks the picked times against the service's clock-on, break-start and last clock-off times,
 * calls the matching service method, and pops the popup when it succeeds. While the user is on
 * clock, a timer refreshes the status text every five seconds, and it is disposed when the page
 * disappears.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Timers;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
namespace Central.Mobile.Main.Forms
{
	using ClockModel = Central.Mobile.Main.Clock;

	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class Clock : PopupPage
	{
		/// <summary>
		/// Created only by SetStatusText, and only while the user is on clock; OnDisappearing
		/// stops, unsubscribes and disposes it.
		/// </summary>
		Timer _updateTimer;
		/// <summary>
		/// The action the picker will confirm; SetupTimeLogTypeButton, TimeLogTypeButton_Clicked
		/// and OK_Clicked all branch on it.
		/// </summary>
		ClockModel.EventType _currentEvent;

		/// <summary>
		/// Selected TypeIds, where -1 means nothing is chosen yet and SetupTimeLogTypeButton falls
		/// back to the first type. They are kept apart so switching between break and time-log
		/// modes keeps each choice.
		/// </summary>
		int _selectedLogType = -1, _selectedBreakType = -1;

		public Clock ()
		{
			InitializeComponent ();

			// The button views take taps through gesture recognizers that call the handlers below
			// as commands.
			ClockButton.GestureRecognizers.Add (new TapGestureRecognizer () { Command = new Command (OnClockButtonClick) });
			BreakButton.GestureRecognizers.Add (new TapGestureRecognizer () { Command = new Command (OnBreakButtonClick) });
			TimeLogButton.GestureRecognizers.Add (new TapGestureRecognizer () { Command = new Command (OnTimeLogButtonClick) });
		}

		public void Init ()
		{
			SetStatusText ();
			SetupClockButton ();
			SetupBreakButton ();

			// The picker stays hidden until an action button is tapped.
			DateTimePickerLayout.IsVisible = false;
		}

		void SetStatusText ()
		{
			// Set up status text
			if (!Services.Clock.IsOnClock)
			{
				StatusLabel.Text = "Not currently on clock";
				// Returning here skips the timer setup, so no refresh timer is started while the
				// user is off clock.
				return;
			}
			else if (Services.Clock.IsOnBreak)
			{
				var breakDuration = Services.Clock.BreakDuration;
				// TotalHours is floored so that durations over a day don't wrap; for example, 1
				// day 2h 5m 3s gives "26h 5m 3s".
				var breakText = $"{Math.Floor (breakDuration.TotalHours)}h {breakDuration.Minutes}m {breakDuration.Seconds}s";

				StatusLabel.Text = $"On {Services.Clock.CurrentBreakTypeName} since {Services.Clock.BreakStartTime.Value:hh:mm tt}\r\n({breakText})";
			}
			else
			{
				var duration = Services.Clock.ClockedOnDuration;
				var formattedText = $"{Math.Floor (duration.TotalHours)}h {duration.Minutes}m {duration.Seconds}s";

				StatusLabel.Text = $"On clock since {Services.Clock.ClockedOnTime.Value:hh:mm tt}\r\n({formattedText})";
			}

			// Setup the timer
			if (_updateTimer == null)
			{
				// The timer is created once, so later calls from the timer only rewrite the label.
				_updateTimer = new System.Timers.Timer (5000);
				_updateTimer.Elapsed += _updateTimer_Elapsed;
				_updateTimer.Start ();
			}
		}

		void _updateTimer_Elapsed (object sender, ElapsedEventArgs e)
		{
			// Elapsed runs off the UI thread, so the label update is marshalled to the main
			// thread.
			Device.BeginInvokeOnMainThread (() =>
			{
				SetStatusText ();
			});
		}

		void SetupClockButton ()
		{
			if (!Services.Clock.IsOnClock)
			{
				ClockButton.BackgroundColor = Color.DarkGreen;
				ClockButtonLabel.Text = "Clock On";
				ClockButtonImageLabel.Text = "\uF153";
			}
			else if (!Services.Clock.IsOnBreak)
			{
				ClockButton.BackgroundColor = Color.DarkRed;
				ClockButtonLabel.Text = "Clock Off";
				ClockButtonImageLabel.Text = "\uF154";
			}
			else
			{
				// While the user is on break, clocking off isn't offered; the break button is the
				// only way out.
				ClockButton.IsVisible = false;
			}
		}

		void SetupBreakButton ()
		{
			// The break button is hidden when the user is off clock or when no break types exist.
			if (!Services.Clock.IsOnClock || !Services.Clock.BreakTimeLogTypes.Any ())
			{
				BreakButton.IsVisible = false;
			}
			else if (!Services.Clock.IsOnBreak)
			{
				BreakButton.BackgroundColor = Color.DarkGoldenrod;
				BreakButtonLabel.Text = "Start Break";
			}
			else
			{
				BreakButton.BackgroundColor = Color.DarkRed;
				BreakButtonLabel.Text = "End " + Services.Clock.CurrentBreakTypeName;
			}
		}

		protected override void OnDisappearing ()
		{
			if (_updateTimer != null)
			{
				// Unsubscribing before Dispose means that no Elapsed callback touches the page
				// after it has gone.
				_updateTimer.Stop ();
				_updateTimer.Elapsed -= _updateTimer_Elapsed;
				_updateTimer.Dispose ();
			}

			base.OnDisappearing ();
		}

		/// <summary>
		/// Defaults the range to start now and end one hour later. It then fades the layout in over
		/// 500 ms; opacity is set to 0 before it is made visible, so it doesn't flash at full
		/// strength.
		/// </summary>
		async Task ShowDateTimePicker ()
		{
			// Setting the default dates/times
			StartDate.Date = DateTime.Now;
			StartTime.Time = DateTime.Now.TimeOfDay;

			var defaultEndDate = DateTime.Now.AddHours (1);
			EndDate.Date = defaultEndDate;
			EndTime.Time = defaultEndDate.TimeOfDay;

			DateTimePickerLayout.Opacity = 0d;
			DateTimePickerLayout.IsVisible = true;
			await DateTimePickerLayout.FadeTo (1d, 500, Easing.CubicInOut);
		}

		/// <summary>
		/// showEndTime shows or hides the end date and "to" label. showTimes = false hides both
		/// time pickers and widens the date pickers to span two grid columns. For example, (false,
		/// true) shows only the start date and start time.
		/// </summary>
		void SetupDateTimePicker (Boolean showEndTime, Boolean showTimes)
		{
			EndDate.IsVisible = showEndTime;
			ToLabel.IsVisible = showEndTime;

			if (showTimes)
			{
				StartTime.IsVisible = true;
				EndTime.IsVisible = showEndTime;

				Grid.SetColumnSpan (StartDate, 1);
				Grid.SetColumnSpan (EndDate, 1);
			}
			else
			{
				StartTime.IsVisible = false;
				EndTime.IsVisible = false;

				Grid.SetColumnSpan (StartDate, 2);
				Grid.SetColumnSpan (EndDate, 2);
			}
		}

		/// <summary>
		/// Shows the current type selection on the button, taking the first available type when
		/// none is set. The button is hidden for ClockOn, ClockOff and BreakEnd, or when no type
		/// matches.
		/// </summary>
		void SetupTimeLogTypeButton ()
		{
			// Setup TimeLogTypeButton
			switch (_currentEvent)
			{

			case ClockModel.EventType.AddTimeLog:
				// Ensure that the type is selected
				if (_selectedLogType < 0 && Services.Clock.OtherTimeLogTypes.Any ())
				{
					// The default comes from OtherTimeLogTypes, but the search below also includes
					// break types, because TimeLogTypeButton_Clicked offers both.
					var defaultLogType = Services.Clock.OtherTimeLogTypes.First ();
					_selectedLogType = defaultLogType.TypeId;
					TimeLogTypeButton.Text = defaultLogType.Name;
					return;
				}
				else
				{
					foreach (var loggedType in Services.Clock.OtherTimeLogTypes.Concat (Services.Clock.BreakTimeLogTypes))
					{
						if (loggedType.TypeId == _selectedLogType)
						{
							TimeLogTypeButton.Text = loggedType.Name;
							return;
						}
					}
				}

				break;

			case ClockModel.EventType.BreakStart:
				// The button is shown only when there is more than one break type; with just one,
				// it is selected without asking.
				TimeLogTypeButton.IsVisible = Services.Clock.BreakTimeLogTypes.Count () > 1;
				if (_selectedBreakType < 0 && Services.Clock.BreakTimeLogTypes.Any ())
				{
					var defaultBreakType = Services.Clock.BreakTimeLogTypes.First ();
					_selectedBreakType = defaultBreakType.TypeId;
					TimeLogTypeButton.Text = defaultBreakType.Name;
					return;
				}
				else
				{
					foreach (var breakType in Services.Clock.BreakTimeLogTypes)
					{
						if (breakType.TypeId == _selectedBreakType)
						{
							TimeLogTypeButton.Text = breakType.Name;
							return;
						}
					}
				}
				break;
			}

			// Reached when no type name could be set, for example when there are no types or the
			// stored id matches none.
			TimeLogTypeButton.IsVisible = false;
		}

		async void OnClockButtonClick ()
		{
			// The fades are not awaited, so all three run together; they highlight the tapped
			// button and dim the others.
			ClockButton.FadeTo (1d, 100, Easing.CubicIn);
			BreakButton.FadeTo (.25d, 100, Easing.CubicOut);
			TimeLogButton.FadeTo (.25d, 100, Easing.CubicOut);

			await ClockButton.ScaleTo (.95, 50, Easing.CubicOut);
			await ClockButton.ScaleTo (1, 50, Easing.CubicIn);

			// The action is decided from the clock state at the moment of the tap.
			_currentEvent = Services.Clock.IsOnClock ? ClockModel.EventType.ClockOff : ClockModel.EventType.ClockOn;

			TimeLogTypeButton.IsVisible = false;
			SetupDateTimePicker (false, true);

			UseWorkingHoursLayout.IsVisible = false;

			FromLabel.Text = "@";

			// Fade in
			if (!DateTimePickerLayout.IsVisible)
			{
				// The picker fades in only once; later taps reconfigure the picker that is already
				// showing.
				await ShowDateTimePicker ();
			}
		}

		async void OnBreakButtonClick ()
		{
			ClockButton.FadeTo (.25d, 100, Easing.CubicOut);
			BreakButton.FadeTo (1d, 100, Easing.CubicIn);
			TimeLogButton.FadeTo (.25d, 100, Easing.CubicOut);

			await BreakButton.ScaleTo (.95, 50, Easing.CubicOut);
			await BreakButton.ScaleTo (1, 50, Easing.CubicIn);

			_currentEvent = Services.Clock.IsOnBreak ? ClockModel.EventType.BreakEnd : ClockModel.EventType.BreakStart;

			SetupDateTimePicker (false, true);
			// For BreakEnd this hides the type button, because the switch in
			// SetupTimeLogTypeButton has no case for it.
			SetupTimeLogTypeButton ();

			UseWorkingHoursLayout.IsVisible = false;

			FromLabel.Text = "@";

			// Fade in
			if (!DateTimePickerLayout.IsVisible)
			{
				await ShowDateTimePicker ();
			}
		}

		async void OnTimeLogButtonClick ()
		{
			ClockButton.FadeTo (.25d, 100, Easing.CubicOut);
			BreakButton.FadeTo (.25d, 100, Easing.CubicOut);
			TimeLogButton.FadeTo (1d, 100, Easing.CubicIn);

			await TimeLogButton.ScaleTo (.95, 50, Easing.CubicOut);
			await TimeLogButton.ScaleTo (1, 50, Easing.CubicIn);

			_currentEvent = ClockModel.EventType.AddTimeLog;

			TimeLogTypeButton.IsVisible = true;
			// When the working-hours toggle is on, the time pickers start out hidden.
			SetupDateTimePicker (true, !UseWorkingHoursCheckBox.IsToggled);
			SetupTimeLogTypeButton ();

			UseWorkingHoursLayout.IsVisible = true;
			
			FromLabel.Text = "From";

			// Fade in
			if (!DateTimePickerLayout.IsVisible)
			{
				await ShowDateTimePicker ();
			}
		}

		async void OK_Clicked (object sender, EventArgs e)
		{
			// The service's reference times are read once, so every check below compares against
			// the same values.
			var clockedOnTime = Services.Clock.ClockedOnTime;
			var breakStartTime = Services.Clock.BreakStartTime;
			var lastClockOffTime = Services.Clock.LastClockOffTime;
			
			// Each picked moment is the picker's date plus the time picker's TimeSpan.
			var startDateTime = StartDate.Date.Add (StartTime.Time);
			var endDateTime = EndDate.Date.Add (EndTime.Time);

			// Check date & times
			if (_currentEvent == ClockModel.EventType.AddTimeLog)
			{
				// Just check that end time is after start time
				if (startDateTime > endDateTime)
				{
					await DisplayAlert ("Invalid Time", "Please select an end date & time that is later than the start date & time.", "OK");
					return;
				}
			}
			else
			{
				// Check that this is not a future date/time
				if (startDateTime > DateTime.Now)
				{
					await DisplayAlert ("Invalid Time", "Please select a date & time that is not in the future.", "OK");
					return;
				}

				// Check that it is not before the clocked on time (for a clock off or break start)
				if ((_currentEvent == ClockModel.EventType.ClockOff || _currentEvent == ClockModel.EventType.BreakStart) &&
					clockedOnTime.HasValue && startDateTime < clockedOnTime)
				{
					await DisplayAlert ("Invalid Time", "Please select a date & time that is later than the clock on time.", "OK");
					return;
				}

				// Check that it is not before the break start time (for a break end)
				if (_currentEvent == ClockModel.EventType.BreakEnd && breakStartTime.HasValue && startDateTime < breakStartTime)
				{
					await DisplayAlert ("Invalid Time", "Please select a date & time that is later than the break start time.", "OK");
					return;
				}

				// Check that it is not before the previous clock off time (for a clock on)
				if (_currentEvent == ClockModel.EventType.ClockOn && lastClockOffTime.HasValue && startDateTime < lastClockOffTime)
				{
					await DisplayAlert ("Invalid Time", $"Please select a date & time that is later than the previous clock off time ({lastClockOffTime.Value:dd/MM/yyyy hh:mm tt}).", "OK");
					return;
				}
			}

			// Process action
			switch (_currentEvent)
			{

			case ClockModel.EventType.ClockOn:
				// Each service call reports failure as false; returning keeps the popup open so
				// the user can retry.
				if (!Services.Clock.ClockOn (startDateTime))
				{
					await DisplayAlert ("Clock On Failed", "Please check your internet connection and try again", "OK");
					return;
				}

				break;

			case ClockModel.EventType.ClockOff:
				if (!Services.Clock.ClockOff (startDateTime))
				{
					await DisplayAlert ("Clock Off Failed", "Please check your internet connection and try again", "OK");
					return;
				}

				break;

			case ClockModel.EventType.BreakStart:
				if (!Services.Clock.StartBreak (startDateTime, _selectedBreakType))
				{
					await DisplayAlert ("Start Break Failed", "Please check your internet connection and try again", "OK");
					return;
				}

				break;

			case ClockModel.EventType.BreakEnd:
				if (!Services.Clock.EndBreak (startDateTime))
				{
					await DisplayAlert ("End Break Failed", "Please check your internet connection and try again", "OK");
					return;
				}

				break;

			case ClockModel.EventType.AddTimeLog:
				String result;

				// On failure, result carries the message shown to the user.
				if (!Services.Clock.AddTimeLog (_selectedLogType, startDateTime, endDateTime, UseWorkingHoursCheckBox.IsToggled, out result))
				{
					await DisplayAlert ("Add Time Log Failed", result, "OK");
					return;
				}
				else
				{
					await DisplayAlert ("Success", "Added Time Log successfully", "OK");
				}

				break;

			default:
				break;
			}

			// Close
			if (Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopupStack.Count > 0)
			{
				await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync ();
			}
		}

		async void TimeLogTypeButton_Clicked (object sender, EventArgs e)
		{
			// This is the same list SetupTimeLogTypeButton searches, so a name picked here is
			// shown the same way there.
			var logTypes = _currentEvent == ClockModel.EventType.AddTimeLog ?
				Services.Clock.OtherTimeLogTypes.Concat (Services.Clock.BreakTimeLogTypes) : Services.Clock.BreakTimeLogTypes;
			var logTypeNames = logTypes.Select (t => t.Name);

			var selectedLogType = await DisplayActionSheet ("Select Break Type", "Cancel", null, logTypeNames.ToArray ());

			// The selection is matched by name, so with duplicate names the first one wins. Cancel
			// or dismissing the sheet matches nothing and leaves the selection unchanged.
			foreach (var logType in logTypes)
			{
				if (logType.Name == selectedLogType)
				{
					TimeLogTypeButton.Text = logType.Name;

					if (_currentEvent == ClockModel.EventType.AddTimeLog)
					{
						_selectedLogType = logType.TypeId;
					}
					else
					{
						_selectedBreakType = logType.TypeId;
					}

					break;
				}
			}
		}

		void UseWorkingHoursCheckBox_Toggled (object sender, ToggledEventArgs e)
		{
			// Toggling on shows date-only pickers spanning two columns; toggling off brings back
			// the time pickers at one column each.
			StartTime.IsVisible = !e.Value;
			EndTime.IsVisible = !e.Value;

			Grid.SetColumnSpan (StartDate, e.Value ? 2 : 1);
			Grid.SetColumnSpan (EndDate, e.Value ? 2 : 1);
		}

		void StartDate_DateSelected (object sender, DateChangedEventArgs e)
		{
			var startDateTime = StartDate.Date.Add (StartTime.Time);
			var endDateTime = EndDate.Date.Add (EndTime.Time);

			// Keeps the range ordered by moving the end up to the new start; for example, a start
			// of 10th 09:00 with an end of 9th 17:00 sets the end to 10th 09:00.
			if (endDateTime < startDateTime)
			{
				EndDate.Date = StartDate.Date;
				EndTime.Time = StartTime.Time;
			}
		}

		void EndDate_DateSelected (object sender, DateChangedEventArgs e)
		{
			var startDateTime = StartDate.Date.Add (StartTime.Time);
			var endDateTime = EndDate.Date.Add (EndTime.Time);

			// The mirror of the start handler: an end picked before the start pulls the start back
			// to the end.
			if (endDateTime < startDateTime)
			{
				StartDate.Date = EndDate.Date;
				StartTime.Time = EndTime.Time;
			}
		}
	}
}
