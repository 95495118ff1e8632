/*
 * Backs a single checkbox survey question that also carries a free-text note. The base list
 * behaviour holds the checked state as selection index 0, and this class adds the note string.
 * When no options exist yet, InitCheckboxQuestion builds one option from the bound question. The
 * note is stamped onto every response the base produces, and it is tracked against the note of the
 * last loaded response to detect changes.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions
{
    public class CheckboxNoteViewElementBehaviour : ListViewElementBehaviour
    {
        /// <summary>
        /// Counts as answered when it is ticked or has any note text, so a note alone is enough.
        /// </summary>
        public override bool IsResponded => Checked || !string.IsNullOrEmpty(Note);
        public bool Checked { get { return SelectedIndices.Contains(0); } set { if (value) SelectedIndices.Add(0); else SelectedIndices.Remove(0); } }

        public string Note { get; set; } = "";

        public CheckboxNoteViewElementBehaviour() : base(SelectionTypeEnum.Single)
        {
        }

        /// <summary>
        /// Every response the base list builds gets the same Note as its Text, overwriting whatever
        /// the base put there.
        /// </summary>
        public override List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var list = base.GetResponses(itemRef, workflowId, responseDetailId);

            foreach (var surveyResponse in list)
            {
                surveyResponse.Text = Note;
            }

            return list;
        }

        public override void LoadResponse(SurveyResponse response)
        {
            base.LoadResponse(response);
            Note = response.Text;
            // Unlike the base checked state, the note baseline is replaced on every load rather
            // than only on the first.
            _initialNote = response.Text;
        }

        private void InitCheckboxQuestion()
        {
            // Proceeds only when Options is null or empty, so options that already exist are never
            // replaced.
            if (Options != null && !(Options?.Length == 0)) return;

            if (DataSource is SurveyQuestion question)
            {
                Options = new Option[1];

                // A single option with Id 1 stands for the tick, so the checked state is selection
                // index 0.
                Options[0] = new Option(this)
                {
                    SurveyTypeId = question.Section.Type.Id,
                    SurveyQuestionId = question.Id,
                    Id = 1,
                    Text = "",
                    IsDefault = false,
                    TextValue = ""
                };

                Question = question;
                IsRequired = Question.IsRequired;
            }

            LoadChecklistQuestionResponse();
        }

	    protected override void PreInitialise()
        {
            InitCheckboxQuestion();
        }

        public override bool ShouldShow()
        {
            return true;
        }

        private string _initialNote = "";

        /// <summary>
        /// The answer counts as changed if the base selection changed or the note differs from its
        /// baseline.
        /// </summary>
        public override bool IsAnswerChanged()
        {
            if (base.IsAnswerChanged())
            {
                return true;
            }

            return _initialNote != Note;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutString("InitialNote", _initialNote);
            saver.PutString("Note", Note);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            _initialNote = loader.GetString("InitialNote");
            Note = loader.GetString("Note");
        }

        public override void Reset()
        {
            base.Reset();
            Note = string.Empty;
            _initialNote = string.Empty;
        }
    }
}
