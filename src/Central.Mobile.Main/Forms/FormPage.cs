using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // Hosts a Form: the custom_view rows of the contexts it addresses, its actions as buttons; the form's context.
    public class FormPage : ViewElementsPage
    {
        private readonly Form _form;
        private readonly StackLayout _actionsLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
        private bool _leaving;

        public FormPage(IWorkflowObject workflowObject, Form form, WorkflowTransitionMobile transition, Dictionary<string, string> props)
            : base(workflowObject)
        {
            _form = form;
            Title = form.GetUiName();
            Content = new ScrollView { Content = new StackLayout { Children = { _actionsLayout, ElementsLayout } } };
            SetForm(form);
            form.SetContext(this);
            form.Transition = transition;
            form.OnLoad(props);
            foreach (var context in form is Worklog ? new[] { "worklog_1", "worklog_2" } : new[] { form.GetName() })
            {
                AddSubcontext(context);
            }
            Disappearing += (s, e) =>
            {
                if (Parent == null)
                {
                    _form.OnLeave();
                }
            };
        }

        public static async Task Open(Page from, IWorkflowObject workflowObject, WorkflowTransitionMobile transition, string formName)
        {
            var props = new Dictionary<string, string>();
            if (transition.Properties.TryGetValue("mobile_form_props", out var formProps) && !string.IsNullOrEmpty(formProps))
            {
                FormHelper.ParseMobileFormProps(formProps, props);
            }
            var page = new FormPage(workflowObject, FormHelper.GetNewForm(formName), transition, props);
            if (page._form.ShouldShow())
            {
                page.Show();
                await from.Navigation.PushAsync(page);
                return;
            }
            var response = await Task.Run(() => Services.WorkflowEngine.DoTransition(transition.Id, workflowObject.GetTokenId()));
            if (response.HasErrors() || !response.GetValue().Succeeded)
            {
                await from.DisplayAlert("Transition Failed", response.HasErrors() ? response.GetError().Description : response.GetValue().StatusMessage, "OK");
            }
            Services.CentralInstance.TokenIdToReopen = workflowObject.GetTokenId();
        }

        // Every behaviour is created and initialised before any is shown.
        private void Show()
        {
            var descriptors = GetSubcontexts().SelectMany(c => new ViewDescriptorSubcontextSource(c, WorkflowObject.GetWorkflow()).GetDescriptors()).ToList();
            AddBehaviours(descriptors, WorkflowObject);
            ShowViewElements();
            var actions = new List<FormAction>();
            if (Services.FormActionFactory != null)
            {
                _form.FillListWithActions(actions, Services.FormActionFactory);
            }
            foreach (var action in actions.Where(a => a.IsAvailable()))
            {
                var button = new Button { Text = action.GetDisplayText() };
                button.Clicked += (s, e) => _form.ExecuteAction(action);
                _actionsLayout.Children.Add(button);
            }
            _form.OnShow();
        }

        public override async Task<bool> OnConfirmPressed()
        {
            var error = _form.OnValidate();
            if (error == null)
            {
                var display = Services.ModalLoadingDisplayFactory.GetNew();
                display.SetText("Saving...");
                error = await _form.OnConfirm();
                Services.ModalLoadingDisplayFactory.UnsetLoadingOverlay(display);
            }
            if (error != null)
            {
                await DisplayAlert(_form.GetUiName(), error, "OK");
                return false;
            }
            _leaving = true;
            return true;
        }

        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_leaving)
                {
                    return;
                }
                if (_form.ShouldAskBeforeLeaving() && !await DisplayAlert(_form.GetCancelPromptTitle(), _form.GetCancelPromptMessage(), "Yes", "No"))
                {
                    return;
                }
                _leaving = true;
                _form.OnCancel();
                await Navigation.PopAsync();
            });
            return true;
        }
    }
}
