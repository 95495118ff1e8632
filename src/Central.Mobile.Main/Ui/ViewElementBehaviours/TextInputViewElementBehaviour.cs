/*
 * Backs a single-line or multi-line text survey question. Text is held with "\n" line breaks and
 * converted to "\r\n" in outgoing responses. LoadResponse sets Text and raises UpdateNecessary,
 * while SetText lowers it. The first loaded text is kept as the baseline for IsAnswerChanged. Save
 * and Load persist the text, its baseline, the category id and the loaded responses.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
	public class TextInputViewElementBehaviour : ViewElementBehaviour , ISurveyQuestionHandler
	{
		private string _initialValue;
        private InputType _inputType;
	    private List<SurveyResponse> _loadedResponses;

		public enum InputType
		{
			SingleLine,
			MultiLine
		}

        public string Text { get; private set; } = string.Empty;
        /// <summary>
        /// Raised by PreInitialise and LoadResponse and lowered by SetText. It records whether Text
        /// was last set from outside rather than through SetText.
        /// </summary>
        public bool UpdateNecessary { get; private set; } = true;

		public TextInputViewElementBehaviour(InputType inputType)
		{
            _inputType = inputType;
		}

	    public int CategoryTypeId { get; private set; }

	    public List<SurveyResponse> LoadedResponses => _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>());
        public long ResponseDetailId { get; private set; }
        public SurveyQuestion Question { get; private set; }
	    public bool IsResponded => !string.IsNullOrEmpty(Text);

	    /// <summary>
	    /// Always returns one response, even when Text is empty. A null Text becomes "".
	    /// </summary>
	    public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var list = new List<SurveyResponse>();
            var response = new SurveyResponse(responseDetailId, itemRef, workflowId, Question)
            {
                Text = (Text ?? "").Replace("\n", "\r\n")
            };

            list.Add(response);
            return list;
        }
		
	    public void LoadResponse(SurveyResponse response)
        {
	        if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id)
	        {
                // Stored responses carry "\r\n", so "a\r\nb" is held as "a\nb" and restored by
                // GetResponses.
                Text = response.Text.Replace("\r\n", "\n");
	            if (!Question.ResponseLoaded)
	            {
	                _initialValue = Text;
	            }

	            UpdateNecessary = true;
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

        public bool IsAnswerChanged()
        {
            return _initialValue != Text;
        }

	    public bool IsMultiline()
	    {
	        return _inputType == InputType.MultiLine;
	    }

        protected override void PreInitialise()
		{
            // A missing or non-numeric binding leaves catTypeId at 0.
            int.TryParse(Descriptor.GetBinding(ViewDescriptor.BindingType.CategoryTypeId).Element, out var catTypeId);
            CategoryTypeId = catTypeId;
			UpdateNecessary = true;

            // The exact-type check means a subclass of SurveyQuestion keeps the category id taken
            // from the binding.
            if (DataSource.GetType() == typeof(SurveyQuestion))
            {
                var question = (SurveyQuestion)DataSource;
                Question = question;
                CategoryTypeId = question.CategorisationTypeId;
                IsRequired = Question.IsRequired;
            }

            LoadChecklistQuestionResponse();
        }

        public void SetText(string text)
		{
			UpdateNecessary = false;
			Text = text;
        }

		public override bool CanGetData()
		{
			return true;
		}

		/// <summary>
		/// The key is the descriptor name in lower case, and the value is Text with surrounding
		/// white space removed.
		/// </summary>
		public override KeyValuePair<string, object> GetData()
		{
			return new KeyValuePair<string, object>(Descriptor.Name.ToLower(), Text.Trim());
		}

        public override bool ShouldShow()
        {
            return true;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutString("InitialValue", _initialValue);
            saver.PutString("Text", Text);
            saver.PutInt("CategoryTypeId", CategoryTypeId);
            saver.PutSerializable("LoadedResponses", LoadedResponses);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            _initialValue = loader.GetString("InitialValue");
            Text = loader.GetString("Text");
            CategoryTypeId = loader.GetInt("CategoryTypeId");
            _loadedResponses = loader.GetSerializable<List<SurveyResponse>>("LoadedResponses");
        }

        public override void Reset()
        {
            base.Reset();
            _initialValue = null;
            Text = string.Empty;
            CategoryTypeId = 0;
            _loadedResponses = new List<SurveyResponse>();
        }
	}
}
