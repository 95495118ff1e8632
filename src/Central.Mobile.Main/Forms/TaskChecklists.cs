/*
 * The host sets the survey data task, links, workflow object and view context through the setters,
 * then calls Initialise. Initialise waits for the survey types and builds the list. Each link
 * resolves to the SurveyType it carries or, failing that, to the loaded type with its
 * SurveyTypeId; a link that resolves to none is skipped. A tapped section opens as a
 * ChecklistSection with the view context's form, so its answers reach that form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.CustomViewInitialisers;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // The checklists custom view: each checklist linked to the task (required ones marked *) with its sections, a tap opens one.
    public class TaskChecklists : ContentPage, IChecklistCustomView
    {
        private readonly StackLayout _layout = new StackLayout();
        /// <summary>
        /// May stay null. Initialise then works with no loaded types, so only links that carry
        /// their own Type are shown.
        /// </summary>
        private Task<List<SurveyType>> _surveyDataTask;
        private List<SurveyLink> _links = new List<SurveyLink>();
        private IWorkflowObject _workflowObject;
        private IViewElementContext _context;

        public TaskChecklists()
        {
            Title = "Checklists";
            Content = new ScrollView { Content = _layout };
        }

        public void SetSurveyDataTask(Task<List<SurveyType>> surveyDataTask)
        {
            _surveyDataTask = surveyDataTask;
        }

        public void SetSurveyLinks(List<SurveyLink> surveys)
        {
            _links = surveys;
        }

        public void SetWorkflowObject(IWorkflowObject workflowObj)
        {
            _workflowObject = workflowObj;
        }

        public void SetViewContext(IViewElementContext viewContext)
        {
            _context = viewContext;
        }

        public IViewElementContext GetViewContext()
        {
            return _context;
        }

        public async Task Initialise()
        {
            var types = _surveyDataTask == null ? new List<SurveyType>() : await _surveyDataTask;
            // Links are shown in DisplayOrder and sections by Number. OrderBy is stable, so equal
            // keys keep their list order.
            foreach (var link in _links.OrderBy(l => l.DisplayOrder))
            {
                var type = link.Type ?? types.FirstOrDefault(t => t.Id == link.SurveyTypeId);
                if (type == null)
                {
                    continue;
                }
                _layout.Children.Add(new Label { Text = type.Name + (link.Required ? " *" : ""), FontAttributes = FontAttributes.Bold });
                foreach (var section in type.Sections.OrderBy(s => s.Number))
                {
                    var button = new Button { Text = section.Name };
                    // The form is read at tap time. With no context it is null, and the section
                    // then sends its answers to no work log.
                    button.Clicked += async (s, e) => await Navigation.PushAsync(new ChecklistSection(_workflowObject, _context?.GetForm(), section));
                    _layout.Children.Add(button);
                }
            }
            // Covers both no links and links that all failed to resolve.
            if (_layout.Children.Count == 0)
            {
                _layout.Children.Add(new Label { Text = "No checklists." });
            }
        }
    }
}
