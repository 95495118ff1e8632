/*
 * Backs a plain single checkbox survey question by giving the base list behaviour one option built
 * from the bound SurveyQuestion. The tick is then selection of that option. After setting up the
 * option, it binds the question and its required flag, then loads the checklist response.
 */
namespace Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions
{
    public class CheckboxViewElementBehaviour : ListViewElementBehaviour
    {
        public CheckboxViewElementBehaviour() : base(SelectionTypeEnum.Single)
        {
        }

        private void InitCheckboxQuestion()
        {
            // Builds the option only when Options is null or empty, so a list that is already
            // filled is kept.
            if (Options != null && !(Options?.Length == 0)) return;
           
            if (DataSource is Checklists.SurveyQuestion question)
            {
                Options = new Option[1];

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
    }
}
