/*
 * Backs a date-time survey question whose value is StartTime. StartTime starts at the current
 * time, is overwritten by matching loaded responses, and is sent back in user universal time. The
 * first loaded time becomes the baseline for IsAnswerChanged. Save and Load keep both times as
 * ticks.
 */
using System;
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Utilities;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    internal class TimePickerViewElementBehaviour : ViewElementBehaviour, ISurveyQuestionHandler
	{
	    private List<SurveyResponse> _loadedResponses;

		public DateTime StartTime { get; set; }

        public List<SurveyResponse> LoadedResponses => _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>());
        public long ResponseDetailId { get; private set; }
        public SurveyQuestion Question { get; private set; }
	    /// <summary>
	    /// Always reports answered, since StartTime always holds some value.
	    /// </summary>
	    public bool IsResponded => true;

        public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var list = new List<SurveyResponse>();
            var response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question);

            // Years up to 1753 leave DateTime and Text unset. This includes default(DateTime),
            // whose year is 1 and which is what Reset leaves.
            if (StartTime.Year > 1753)
            {
                response.DateTime = StartTime.ToUserUniversalTime();
                response.Text = StartTime.ToString();
            }

            list.Add(response);
            return list;
        }

	    /// <summary>
	    /// Ignores responses for other questions or survey types. The baseline is taken only on the
	    /// first load recorded on the shared Question.
	    /// </summary>
	    public void LoadResponse(SurveyResponse response)
	    {
	        if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id)
	        {
	            StartTime = LoadDate(Question, response);

	            if (!Question.ResponseLoaded)
	            {
	                _initialValue = StartTime;
	            }

	            Question.ResponseLoaded = true;

	            if (response.SurveyResponseDetailId > 0)
	            {
	                ResponseDetailId = response.SurveyResponseDetailId;
	            }
	        }
	    }

	    public void FinishedLoading(bool hadResponses)
	    {
	    }

        private DateTime _initialValue;

        public bool IsAnswerChanged()
        {
            // DateTime equality compares ticks only, so two times with different Kind but the same
            // ticks count as unchanged.
            return _initialValue != StartTime;
        }

        protected override void PreInitialise()
        {
            // Set before the question check so that a non-question data source still shows the
            // current time.
            StartTime = DateTime.Now;

            if (DataSource.GetType() == typeof(SurveyQuestion))
            {
                var question = (SurveyQuestion)DataSource;

                Question = question;
                IsRequired = Question.IsRequired;

                LoadChecklistQuestionResponse();
            }
        }

	    public void UpdateStartTime()
	    {
	        Context.InvalidateAndRefresh();
	    }

	    public override bool ShouldShow()
        {
            return true;
        }

	    /// <summary>
	    /// Reads the DateTime field first. When its year equals the database minimum year and Text
	    /// is not empty, it falls back to parsing Text. Any result outside the minimum year is then
	    /// passed through ToUserLocalTime.
	    /// </summary>
	    public DateTime LoadDate(SurveyQuestion question, SurveyResponse response)
	    {
	        var dateTime = response.DateTime;
	        if (dateTime.Year == DatabaseHelpers.GetDatabaseMinDate().Year && response.Text != "")
	        {
	            dateTime = DateTime.Parse(response.Text);
	        }

            if (dateTime.Year != DatabaseHelpers.GetDatabaseMinDate().Year)
            {
				dateTime = dateTime.ToUserLocalTime();
	        }

	        return dateTime;
	    }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            // Only ticks are stored, so reloaded times come back with DateTimeKind.Unspecified.
            saver.PutLong("InitialValue", _initialValue.Ticks);
            saver.PutLong("StartTime", StartTime.Ticks);
            saver.PutSerializable("LoadedResponses", LoadedResponses);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            _initialValue = new DateTime(loader.GetLong("InitialValue"));
            StartTime = new DateTime(loader.GetLong("StartTime"));
            _loadedResponses = loader.GetSerializable<List<SurveyResponse>>("LoadedResponses");
        }

        public override void Reset()
        {
            base.Reset();
            _initialValue = default(DateTime);
            StartTime = default(DateTime);
            _loadedResponses = new List<SurveyResponse>();
        }
    }
}
