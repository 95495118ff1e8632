/*
 * Pages are built only through Open, Push or Restore. Each of these constructs the page, lets the
 * form load or restore its state, then calls Show to build the behaviours, element views and
 * action buttons. Leaving through OnConfirmPressed or the back button sets _leaving, so the
 * Disappearing handler calls the form's OnLeave once the page is off the stack. Save writes the
 * form name, serialized workflow object and persistant data under fixed keys, and Restore reads
 * the same keys back.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // Hosts a Form: the custom_view rows of the contexts it addresses, its actions as buttons; the form's context.
    public class FormPage : ViewElementsPage
    {
        private readonly Form _form;
        private readonly StackLayout _actionsLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
        /// <summary>
        /// Marks an exit the page itself allowed, by confirm or cancel. It gates OnLeave and makes
        /// a repeated back press do nothing.
        /// </summary>
        private bool _leaving;

        private FormPage(IWorkflowObject workflowObject, Form form) : base(workflowObject)
        {
            _form = form;
            Title = form.GetUiName();
            Content = new ScrollView { Content = new StackLayout { Children = { _actionsLayout, ElementsLayout } } };
            SetForm(form);
            form.SetContext(this);
            // A Worklog draws its elements from two subcontexts, worklog_1 then worklog_2; any
            // other form uses the subcontext named after the form.
            foreach (var context in form is Worklog ? new[] { "worklog_1", "worklog_2" } : new[] { form.GetName() })
            {
                AddSubcontext(context);
            }
            Disappearing += (s, e) =>
            {
                // Disappearing also fires when a page is pushed over this one, and IsRemoved tells
                // a real exit apart. _leaving keeps OnLeave from running on other removals, such
                // as the pop that replaces this page on resume.
                if (IsRemoved && _leaving)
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
                // When the transition carries a non-empty mobile_form_props value, it is parsed
                // into props; otherwise the form loads with an empty dictionary.
                FormHelper.ParseMobileFormProps(formProps, props);
            }
            var page = new FormPage(workflowObject, FormHelper.GetNewForm(formName));
            // The transition is set before OnLoad, so it is already in place while the form loads.
            page._form.Transition = transition;
            page._form.OnLoad(props);
            if (page._form.ShouldShow())
            {
                page.Show();
                await from.Navigation.PushAsync(page);
                return;
            }
            // When the form declines to show, the transition runs directly. TokenIdToReopen is set
            // whether or not it succeeded, so the token's TokenDetail reloads when it reappears.
            await TokenDetail.DoTransition(from, transition, workflowObject);
            Services.CentralInstance.TokenIdToReopen = workflowObject.GetTokenId();
        }

        // A form opened by an action or an element (no transition), its properties already set, shown on top of from.
        public static async Task<FormPage> Push(Page from, IWorkflowObject workflowObject, Form form)
        {
            var page = new FormPage(workflowObject, form);
            form.OnLoad(new Dictionary<string, string>());
            page.Show();
            await from.Navigation.PushAsync(page);
            return page;
        }

        // Every behaviour is created and initialised before any is shown.
        private void Show()
        {
            // Descriptors of all subcontexts are gathered into one list in subcontext order, so
            // worklog_1 behaviours come before worklog_2 ones.
            var descriptors = GetSubcontexts().SelectMany(c => new ViewDescriptorSubcontextSource(c, WorkflowObject.GetWorkflow()).GetDescriptors()).ToList();
            AddBehaviours(descriptors, WorkflowObject);
            ShowViewElements();
            var actions = new List<FormAction>();
            // Without a FormActionFactory, no action buttons are added.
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
            // OnShow runs only after the elements and action buttons exist.
            _form.OnShow();
            InvalidateAndRefresh();
        }

        // Saves the form, its elements and the context's data when the app goes to sleep.
        public void Save(ISaver saver)
        {
            // FormName, WorkflowObject and PersistantData are the keys Restore reads back.
            saver.PutString("FormName", _form.GetName());
            saver.PutByteArray("WorkflowObject", WorkflowObject.Serialize());
            saver.PutSerializable("PersistantData", GetPersistantData());
            _form.Save(saver);
            _form.OnPause();
            foreach (var element in ViewElements)
            {
                element.Save(saver);
            }
        }

        public static FormPage Restore(ILoader loader)
        {
            // The page is rebuilt from the saved form name and workflow object. Persistant data is
            // copied in before Show, so behaviours see it while they initialise.
            var page = new FormPage(Services.WorkflowObjectFactory.Deserialize(loader.GetByteArray("WorkflowObject")), FormHelper.GetNewForm(loader.GetString("FormName")));
            foreach (var data in loader.GetSerializable<Dictionary<string, string>>("PersistantData"))
            {
                page.GetPersistantData()[data.Key] = data.Value;
            }
            // Form state is restored before Show, but element state is loaded after it, because
            // elements exist only once Show has run.
            page._form.Restore(loader);
            page.Show();
            foreach (var element in page.ViewElements)
            {
                element.Load(loader);
            }
            loader.Prefix = string.Empty;
            page._form.OnResume();
            page.InvalidateAndRefresh();
            return page;
        }

        public override async Task<bool> OnConfirmPressed()
        {
            // A validation error skips OnConfirm entirely. Any non-null error is shown under the
            // form's UI name, and false keeps the page open.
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
            // Returning true cancels the system back navigation; the queued handler then decides
            // whether to pop the page.
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_leaving)
                {
                    return;
                }
                // When the form asks first, "No" keeps the page. Otherwise OnCancel runs before
                // the pop.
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
