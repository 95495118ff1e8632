/*
 * Backs a date or time picker that answers a survey question, turning the chosen StartTime into
 * SurveyResponse records and back again. PreInitialise seeds StartTime and, when the data source
 * is a SurveyQuestion, sets Question, which LoadResponse and GetResponses rely on. LoadResponse
 * keeps the first loaded value in _initialValue so IsAnswerChanged can compare against it. Save
 * and Load carry both values as ticks, together with LoadedResponses.
 */
using System;
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class DateTimePickerViewElementBehaviour : ViewElementBehaviour, ISurveyQuestionHandler
    {
        public DateTimePickerViewElementBehaviour(PickerStyle pickerStyle, Optional optional)
        {
            this.PickerStyle = pickerStyle;
            this.Optional = optional;
        }
        public Optional Optional { get; }
        public PickerStyle PickerStyle { get; }
        public DateTime? StartTime { get; set; } = null;
        /// <summary>
        /// Created on first read when the backing field is null, so callers always get a list, even
        /// after a Load that restored null.
        /// </summary>
        public List<SurveyResponse> LoadedResponses => _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>());
        /// <summary>
        /// The value seen at the first LoadResponse for this question; IsAnswerChanged compares
        /// StartTime against it.
        /// </summary>
        DateTime? _initialValue;
        List<SurveyResponse> _loadedResponses;

        #region ISurveyQuestionHandler implementation
        public long ResponseDetailId { get; private set; }
        public SurveyQuestion Question { get; private set; }
        public bool IsResponded { get { Services.Log.Info("DateTimePickerViewElementBehaviour", "DateTimePickerViewElementBehaviour is responded: " + StartTime.HasValue);  return StartTime.HasValue; } }
        /// <summary>
        /// Always returns exactly one response. When StartTime is null it is a placeholder whose
        /// Text is "0" for the Time style and empty otherwise.
        /// </summary>
        public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var list = new List<SurveyResponse>();
            if (StartTime.HasValue)
            {
                var response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question);
                // A date whose year is 1753 or earlier gets neither DateTime nor Text here; for
                // the Time style, Text is still filled in below.
                if (StartTime.Value.Year > 1753)
                {
                    response.DateTime = StartTime.Value.ToUserUniversalTime(); // DateTime to UTC.
                    response.Text = StartTime.ToString();
                }

                // NOTE: When the PickerStyle is Time, the total number of minutes (not hours and minutes separately) is posted as response.Text.
                if (PickerStyle == PickerStyle.Time)
                {
                    // Example: 14:35 gives 14 * 60 + 35 = 875, sent as "875", and the date part is
                    // dropped.
                    response.Text = ((StartTime.Value.Hour * 60) + StartTime.Value.Minute).ToString();
                }

                list.Add(response);
                return list;
            }
            list.Add(new SurveyResponse(responseDetailId, itemRef, workflowId, Question) { Text = this.PickerStyle == PickerStyle.Time ? "0" : "" });

            return list;
        }
        public void LoadResponse(SurveyResponse response)
        {
            // Responses for other questions or survey types are ignored, so a whole batch can be
            // passed in one at a time. Question must already have been set by PreInitialise.
            if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id)
            {
                if (PickerStyle == PickerStyle.Time) // NOTE: No date time info for this responsetype, instead Text holds common time representation in this case (total number of minutes).
                {
                    try
                    {
                        // Reverses GetResponses: "875" gives 14 hours and 35 minutes on today's
                        // date. Non-numeric text, or a total of 1440 or more (hour 24 and up),
                        // throws and is swallowed, which leaves StartTime unchanged.
                        int minutesTotal = int.Parse(response.Text);
                        int hours = minutesTotal / 60;
                        int minutes = minutesTotal - (hours * 60);

                        StartTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, hours, minutes, 0);
                    }
                    catch (Exception)
                    {
                        // NOTE: Not much we can do here..
                    }
                }
                else
                {

                    var dateTime = response.DateTime; // NOTE: UTC time (+ original database column is datetime2(7) with precision...).
                    if (dateTime.Year == DatabaseHelpers.GetDatabaseMinDate().Year && response.Text != "") // HACK: Potentially means that response was done locally without internet connection and the SubmissionManager hasn't returned the updated server value. Using Text response as datetime representation instead..
                    {
                        dateTime = DateTime.Parse(response.Text); // NOTE: Local time.
                    }
                    // A date that is still in the database's minimum year after the fallback
                    // counts as no answer.
                    if (dateTime.Year != DatabaseHelpers.GetDatabaseMinDate().Year)
                    {
                        StartTime = dateTime.ToUserLocalTime();
                    }
                    else
                    {
                        StartTime = null;
                    }
                }
                // Only the first loaded response sets the baseline. Later loads change StartTime
                // but leave _initialValue alone.
                if (!this.Question.ResponseLoaded)
                {
                    _initialValue = StartTime;
                }
                this.Question.ResponseLoaded = true;
                // A zero or negative detail id keeps any id recorded earlier.
                if (response.SurveyResponseDetailId > 0)
                {
                    ResponseDetailId = response.SurveyResponseDetailId;
                }
            }
        }
        public void FinishedLoading(bool hadResponses) { }
        #endregion

        public bool IsAnswerChanged()
        {
            // This is a nullable comparison: null against null is unchanged, and null against any
            // date is changed.
            return _initialValue != StartTime;
        }

        #region Overrides
        protected override void PreInitialise()
        {
            // Optional questions start unanswered. Required ones default to the current time,
            // which IsResponded then reports as answered.
            if (Optional == Optional.Optional)
            {
                StartTime = null;
            }
            else
            {
                StartTime = DateTime.Now;
            }
            // This is an exact type check, so a subclass of SurveyQuestion does not set Question.
            if (DataSource.GetType() == typeof(SurveyQuestion))
            {
                var question = (SurveyQuestion)DataSource;
                this.Question = question;
                base.IsRequired = question.IsRequired;
                LoadChecklistQuestionResponse();
            }
            Services.Log.Debug("DateTimePicker", "PreInitialise");
        }

        public void UpdateStartTime()
        {
            // Only refreshes the view; StartTime itself is not modified.
            this.Context.InvalidateAndRefresh();
        }
        #endregion

        #region Abstract methods
        public override bool ShouldShow()
        {
            return true;
        }
        #endregion

        #region Lifecycle
        public override void Save(ISaver saver)
        {
            base.Save(saver);

            // Null values are not written and Load restores only the keys that are present, so a
            // null value is represented by its key being absent.
            if (_initialValue.HasValue)
            {
                saver.PutLong("InitialValue", _initialValue.Value.Ticks);
            }
            if (StartTime.HasValue)
            {
                saver.PutLong(nameof(StartTime), StartTime.Value.Ticks);
            }

            saver.PutSerializable(nameof(LoadedResponses), LoadedResponses);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);

            if (loader.ContainsKey("InitialValue"))
            {
                _initialValue = new DateTime(loader.GetLong("InitialValue"));
            }
            if (loader.ContainsKey(nameof(StartTime)))
            {
                StartTime = new DateTime(loader.GetLong(nameof(StartTime)));
            }

            _loadedResponses = loader.GetSerializable<List<SurveyResponse>>(nameof(LoadedResponses));
        }

        public override void Reset()
        {
            base.Reset();

            _initialValue = null;
            StartTime = null;
            _loadedResponses = new List<SurveyResponse>();
        }
        #endregion
    }
}
