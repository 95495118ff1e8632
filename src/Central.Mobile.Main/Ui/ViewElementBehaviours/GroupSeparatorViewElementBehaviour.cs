/*
 * Acts as a section heading in a survey. It takes part in question handling but never holds an
 * answer. It shows the question's text when the data source is a SurveyQuestion and the descriptor
 * name otherwise, and its handler methods return empty results.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class GroupSeparatorViewElementBehaviour : ViewElementBehaviour, ISurveyQuestionHandler
    {
        #region Overrides
        public string GetText()
        {
            if (Question != null) return Question.Question;
            return this.Descriptor.Name;
        }
        #endregion


        #region Abstract methods
        public override bool ShouldShow()
        {
            return true;
        }
        #endregion


        #region Lifecycle

        protected override void PreInitialise()
        {
            if(DataSource is SurveyQuestion question)
            {
                this.Question = question;
            }
        }
        #endregion


        #region ISurveyQuestionHandler implementation
        /// <summary>
        /// Always reports the heading as answered.
        /// </summary>
        public bool IsResponded => true;

        public SurveyQuestion Question { get; private set; }
        /// <summary>
        /// Returns a new list on each read, so anything added to it is not kept.
        /// </summary>
        public List<SurveyResponse> LoadedResponses => new List<SurveyResponse>();

        /// <summary>
        /// Never assigned, so it is always 0.
        /// </summary>
        public long ResponseDetailId { get; }

        public List<SurveyResponse> GetResponses(int itemRef, string workflowId, long responseDetailId)
        {
            return new List<SurveyResponse>();
        }

        public void LoadResponse(SurveyResponse response)
        {
        }

        public void FinishedLoading(bool hadResponses)
        {
        }

        public bool IsAnswerChanged() { return false; }

        #endregion
    }
}
