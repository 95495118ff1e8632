/*
 * Holds a choice question's state as positions in Options, with SelectedIndices as the live
 * selection that Option.Selected also reads and writes. PreInitialise takes the question from
 * DataSource, builds Options if none are set and then calls LoadChecklistQuestionResponse.
 * LoadResponse selects the option of each saved response, and FinishedLoading applies defaults and
 * marks the question loaded. IsAnswerChanged compares the selection with the snapshot taken while
 * loading, and GetResponses turns the selection into response rows. Save and Load carry the
 * selection, the snapshot and the loaded responses across a form restore, and Reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions
{
    // A checklist question answered by choosing among its options: element views LIST (20, multiple selection)
    // and CL_OPTION (21, single selection: "option" and "passorfail" questions). The checkbox questions derive
    // from it with one option of id 1. Each selected option is one response with its OptionId (and its Text);
    // with nothing selected the question gives one empty response.
    public class ListViewElementBehaviour : ViewElementBehaviour, ISurveyQuestionHandler
    {
        public enum SelectionTypeEnum
        {
            Single,
            Multiple
        }

        private List<SurveyResponse> _loadedResponses;
        /// <summary>
        /// The selection as it was when loaded; IsAnswerChanged compares against it.
        /// </summary>
        private List<int> _initialIndices = new List<int>();

        public ListViewElementBehaviour(SelectionTypeEnum selectionType)
        {
            SelectionType = selectionType;
        }

        public SelectionTypeEnum SelectionType { get; }

        public Option[] Options { get; set; }

        // Indices into Options of the selected options
        public SortedSet<int> SelectedIndices { get; } = new SortedSet<int>();

        public List<SurveyResponse> LoadedResponses => _loadedResponses ?? (_loadedResponses = new List<SurveyResponse>());
        /// <summary>
        /// This stays 0 until a loaded response carries a positive detail id.
        /// </summary>
        public long ResponseDetailId { get; private set; }
        public SurveyQuestion Question { get; protected set; }
        public virtual bool IsResponded => SelectedIndices.Count > 0;

        public List<Option> GetSelectedOptions()
        {
            // Indices past the end of Options are skipped: with two options, {0, 3} gives only the
            // first; null Options gives an empty list.
            return SelectedIndices.Where(i => i < (Options?.Length ?? 0)).Select(i => Options[i]).ToList();
        }

        // A single selection keeps at most one option selected
        public void SetSelected(int index, bool selected)
        {
            // A negative index comes from Option.Selected on an option that is not in Options,
            // where Array.IndexOf returns -1.
            if (index < 0)
            {
                return;
            }
            if (!selected)
            {
                SelectedIndices.Remove(index);
                return;
            }
            if (SelectionType == SelectionTypeEnum.Single)
            {
                // With {2} selected, SetSelected(0, true) leaves {0} here, while multiple
                // selection gives {0, 2}.
                SelectedIndices.Clear();
            }
            SelectedIndices.Add(index);
        }

        public virtual List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            var list = GetSelectedOptions()
                .Select(o => new SurveyResponse(responseDetailId, itemRef, workflowId, Question) { OptionId = o.Id, Text = o.Text ?? "" })
                .ToList();
            // An unanswered question still yields one row, with OptionId 0 and empty text.
            if (list.Count == 0)
            {
                list.Add(new SurveyResponse(responseDetailId, itemRef, workflowId, Question));
            }
            return list;
        }

        public virtual void LoadResponse(SurveyResponse response)
        {
            // Responses for other questions are ignored; Question, its Section and its Type must
            // all be set.
            if (response.QuestionId == Question.Id && response.SurveyTypeId == Question.Section.Type.Id)
            {
                // An option id that is not among Options, such as 0 from an empty response,
                // selects nothing.
                int index = Options == null ? -1 : Array.FindIndex(Options, o => o.Id == response.OptionId);
                if (index >= 0)
                {
                    SetSelected(index, true);
                }

                // A question can have several responses, so it is marked loaded in FinishedLoading
                if (!Question.ResponseLoaded)
                {
                    // The snapshot is retaken after each response until the question is marked
                    // loaded, so it ends up holding every loaded selection.
                    _initialIndices = SelectedIndices.ToList();
                }

                if (response.SurveyResponseDetailId > 0)
                {
                    ResponseDetailId = response.SurveyResponseDetailId;
                }
            }
        }

        public virtual void FinishedLoading(bool hadResponses)
        {
            // Defaults are selected after the snapshot, so a question that starts from default
            // options counts as changed in IsAnswerChanged.
            if (!hadResponses && !Question.ResponseLoaded && Options != null)
            {
                // Not answered yet: start with the default options
                for (int i = 0; i < Options.Length; i++)
                {
                    if (Options[i].IsDefault)
                    {
                        SetSelected(i, true);
                    }
                }
            }
            Question.ResponseLoaded = true;
        }

        public virtual bool IsAnswerChanged()
        {
            // Order does not matter: {2, 0} against [0, 2] counts as unchanged.
            return !SelectedIndices.SetEquals(_initialIndices);
        }

        protected override void PreInitialise()
        {
            if (DataSource is SurveyQuestion question)
            {
                Question = question;
                IsRequired = question.IsRequired;
                // Options that are already set are kept; Reset nulls them so that the next
                // PreInitialise rebuilds them from the question.
                if (Options == null || Options.Length == 0)
                {
                    // The options are sorted by DisplayOrder, so every index used here is a
                    // position in that order.
                    Options = (question.Options ?? new List<SurveyOption>()).OrderBy(o => o.DisplayOrder).Select(o => new Option(this)
                    {
                        SurveyTypeId = o.SurveyTypeId,
                        SurveyQuestionId = o.SurveyQuestionId,
                        Id = o.Id,
                        Text = o.Text,
                        IsDefault = o.IsDefault,
                        TextValue = o.TextValue,
                        HighlightColour = o.HighlightColour,
                        DisplayOrder = o.DisplayOrder
                    }).ToArray();
                }
            }

            LoadChecklistQuestionResponse();
        }

        public override bool ShouldShow()
        {
            return true;
        }

        // Indices are saved as a string: DatabaseLoader.GetIntArray cannot read back an empty array
        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutString("SelectedIndices", string.Join(",", SelectedIndices));
            saver.PutString("InitialIndices", string.Join(",", _initialIndices));
            saver.PutSerializable("LoadedResponses", LoadedResponses);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            SelectedIndices.Clear();
            SelectedIndices.UnionWith(ParseIndices(loader.GetString("SelectedIndices")));
            _initialIndices = ParseIndices(loader.GetString("InitialIndices"));
            _loadedResponses = loader.GetSerializable<List<SurveyResponse>>("LoadedResponses");
        }

        public override void Reset()
        {
            base.Reset();
            Options = null;
            SelectedIndices.Clear();
            _initialIndices = new List<int>();
            _loadedResponses = new List<SurveyResponse>();
        }

        private static List<int> ParseIndices(string value)
        {
            // Empty or null gives no indices; "1,3" gives [1, 3].
            return (value ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        }

        public class Option : SurveyOption
        {
            private readonly ListViewElementBehaviour _owner;

            public Option(ListViewElementBehaviour owner)
            {
                _owner = owner;
            }

            public bool Selected
            {
                // The option finds its own position by reference; an option not in Options is
                // never selected, since SetSelected drops negative indices.
                get { return _owner.SelectedIndices.Contains(Array.IndexOf(_owner.Options, this)); }
                set { _owner.SetSelected(Array.IndexOf(_owner.Options, this), value); }
            }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
