using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Database;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions;
using Xamarin.Forms;
using static Central.Mobile.Main.Database.DbClasses;
using SurveyQuestion = Central.Mobile.Main.Ui.Checklists.SurveyQuestion;
using SurveySection = Central.Mobile.Main.Ui.Checklists.SurveySection;

namespace Central.Mobile.Main.Forms
{
    // A checklist section as a page of its questions (ViewDescriptorChecklistQuestionSource), with the section image and the
    // buttons to the previous and next sections. Of a task's checklist or of an asset's inspection (assetRef) in the work log
    // form, whose Checklists take the answers as they change; or a past inspection read-only (detailId, no form).
    // A conditional question shows while one (or all) of its group's conditions, options of this section, are chosen.
    public class ChecklistSection : ViewElementsPage, IViewElementContext
    {
        private readonly SurveySection _section;
        private readonly int _assetRef;

        public ChecklistSection(IWorkflowObject workflowObject, Form form, SurveySection section, int assetRef = 0, long detailId = 0) : base(workflowObject)
        {
            _section = section;
            _assetRef = assetRef;
            Title = section.Name;
            Content = new ScrollView { Content = ElementsLayout };
            SetForm(form);
            var source = new ViewDescriptorChecklistQuestionSource(section) { AssetInspectionRef = assetRef, SurveyResponseDetailId = detailId };
            foreach (var descriptor in source.GetDescriptors())
            {
                AddBehaviours(new[] { descriptor }, descriptor.SubContext is ChecklistViewDescriptorSubcontext ? section.GetDataSource(descriptor.Id) : workflowObject);
            }
            ShowViewElements();
            InvalidateAndRefresh();
            Disappearing += (s, e) => InvalidateAndRefresh();
        }

        // Another section of the checklist in place of this one; none (-1): back to where the checklist was opened.
        public async Task Open(int sectionId)
        {
            var section = _section.Type.Sections.FirstOrDefault(s => s.Id == sectionId);
            if (section != null)
            {
                Navigation.InsertPageBefore(new ChecklistSection(WorkflowObject, GetForm(), section, _assetRef), this);
            }
            await Navigation.PopAsync();
        }

        // Every edit ends here: the answers go to the work log's checklists, then the conditional questions are shown or hidden.
        public new void InvalidateAndRefresh()
        {
            (GetForm() as Worklog)?.Checklists.UpdateResponses(WorkflowObject.GetRef(), WorkflowObject.GetWorkflow(), GetBehaviours<ISurveyQuestionHandler>());
            using (var connection = Services.Database.GetConnection())
            {
                foreach (var behaviour in Behaviours.Where(b => (b as ISurveyQuestionHandler)?.Question?.ConditionalGroupId > 0))
                {
                    _ = behaviour.SurveyQuestionVisible;
                    behaviour.IsVisible = ConditionsMet(((ISurveyQuestionHandler)behaviour).Question, connection) ? ViewElementBehaviour.Visibility.Visible : ViewElementBehaviour.Visibility.Invisible;
                    behaviour.InvalidateVisability();
                }
            }
            base.InvalidateAndRefresh();
        }

        private bool ConditionsMet(SurveyQuestion question, IDbConnection connection)
        {
            var id = question.ConditionalGroupId;
            var group = connection.Table<SurveyConditionalQuestionGroup>().Where(g => g.Id == id).FirstOrDefault();
            var met = new List<bool>();
            foreach (var condition in connection.Table<SurveyConditionalQuestionCondition>().Where(c => c.ConditionalGroupId == id))
            {
                met.Add(GetBehaviours<ListViewElementBehaviour>().Any(b => b.Question?.Id == condition.QuestionId && b.GetSelectedOptions().Any(o => o.Id == condition.OptionId)));
            }
            return group == null || met.Count == 0 || (group.ConditionType == "all" ? met.All(m => m) : group.ConditionType == "one" && met.Contains(true));
        }
    }
}
