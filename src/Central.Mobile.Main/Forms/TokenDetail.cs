/*
 * Open records the workflow object on CentralInstance.WorkflowViewStack and pushes the page; the
 * Disappearing handler removes it once the page leaves the stack. Load gets content, transitions
 * and descriptors off the UI thread, then rebuilds the elements and transition buttons. It runs at
 * construction, after a transition without a form, and on reappearing for the token named by
 * TokenIdToReopen. Perform applies the clock rule, then either opens the transition's mobile form
 * through FormPage.Open or performs the transition with DoTransition.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // A token's details: the custom_view rows of context "detail" for its workflow, then its transitions as buttons.
    public class TokenDetail : ViewElementsPage
    {
        private readonly StackLayout _transitionsLayout = new StackLayout();

        public TokenDetail(IWorkflowObject workflowObject) : base(workflowObject)
        {
            Content = new ScrollView { Content = new StackLayout { Children = { ElementsLayout, _transitionsLayout } } };
            Appearing += (s, e) =>
            {
                // TokenIdToReopen is reset to 0 so the reload happens once, and the object is
                // invalidated before Load runs.
                if (Services.CentralInstance.TokenIdToReopen == WorkflowObject.GetTokenId())
                {
                    Services.CentralInstance.TokenIdToReopen = 0;
                    WorkflowObject.Invalidate();
                    Load();
                }
            };
            Disappearing += (s, e) =>
            {
                // IsRemoved is false while a pushed page covers this one, so the entry stays on
                // the stack under a FormPage.
                if (IsRemoved)
                {
                    Services.CentralInstance.WorkflowViewStack.Remove(WorkflowObject);
                }
            };
            Load();
        }

        public static async Task Open(Page from, IWorkflowObject workflowObject)
        {
            Services.CentralInstance.WorkflowViewStack.Add(workflowObject);
            await from.Navigation.PushAsync(new TokenDetail(workflowObject));
        }

        private async void Load()
        {
            IsBusy = true;
            var loader = new TransitionLoader();
            var transitionsLoaded = false;
            var descriptors = await Task.Run(() =>
            {
                // Missing content data switches the app to offline. This runs on the background
                // thread, together with the transition load.
                if (WorkflowObject.GetContentData() == null)
                {
                    Services.CentralInstance.SetOnline(false);
                }
                // The flag is captured in the closure and read only after the await.
                transitionsLoaded = loader.LoadTransitions(WorkflowObject);
                return new ViewDescriptorSubcontextSource("detail", WorkflowObject.GetWorkflow()).GetDescriptors();
            });
            var token = WorkflowObject.GetToken();
            Title = $"{WorkflowObject.GetPrefix()}{WorkflowObject.GetRef()}: {token?.DisplayName}";
            // Behaviours is cleared first, so a reload replaces the elements instead of appending
            // them; ShowViewElements clears the layout too.
            Behaviours.Clear();
            AddBehaviours(descriptors, WorkflowObject);
            ShowViewElements();
            _transitionsLayout.Children.Clear();
            // Shows CurrentPlaceDisplayName, falling back to CurrentPlace. With no token, only
            // "State: " appears.
            _transitionsLayout.Children.Add(new Label { Text = "State: " + (token?.CurrentPlaceDisplayName ?? token?.CurrentPlace) });
            // A failed load, or a null from GetTransitions, leaves no transition buttons.
            foreach (var transition in (transitionsLoaded ? loader.GetTransitions() : null) ?? new List<WorkflowTransitionMobile>())
            {
                var button = new Button { Text = transition.DisplayName };
                button.Clicked += async (s, e) => await Perform(transition);
                _transitionsLayout.Children.Add(button);
            }
            IsBusy = false;
        }

        // Performs a transition without a form; tells the user why when it fails (null then).
        public static async Task<WorkflowResponseMobile> DoTransition(Page page, WorkflowTransitionMobile transition, IWorkflowObject workflowObject)
        {
            var response = await Task.Run(() => Services.WorkflowEngine.DoTransition(transition.Id, workflowObject.GetTokenId()));
            // There are two failure cases. A response with errors shows the error's Description; a
            // response that did not succeed shows its StatusMessage. Both return null.
            if (response.HasErrors() || !response.GetValue().Succeeded)
            {
                await page.DisplayAlert("Transition Failed", response.HasErrors() ? response.GetError().Description : response.GetValue().StatusMessage, "OK");
                return null;
            }
            return response.GetValue();
        }

        private async Task Perform(WorkflowTransitionMobile transition)
        {
            // Restrict stops here, and Warn continues only on "Yes". Any other value proceeds
            // without asking.
            switch (Services.Clock.TransitionAllowed())
            {
                case Main.Clock.TransitionAction.Restrict:
                    await DisplayAlert("Not on the Clock", "Clock on before performing " + transition.DisplayName + ".", "OK");
                    return;
                case Main.Clock.TransitionAction.Warn:
                    if (!await DisplayAlert("Not on the Clock", "You are not on the clock. Perform " + transition.DisplayName + " anyway?", "Yes", "No"))
                    {
                        return;
                    }
                    break;
            }

            // A non-empty mobile_form property hands the transition to a form page; this page
            // reloads later through TokenIdToReopen.
            if (transition.Properties != null && transition.Properties.TryGetValue("mobile_form", out var formName) && !string.IsNullOrEmpty(formName))
            {
                await FormPage.Open(this, WorkflowObject, transition, formName);
                return;
            }

            var response = await DoTransition(this, transition, WorkflowObject);
            if (response == null)
            {
                return;
            }
            // On success, the response's token replaces the old one, the list view is flagged for
            // refresh, and the page reloads.
            WorkflowObject.Invalidate();
            WorkflowObject.SetToken(response.Token);
            WorkflowObject.SetShouldRefreshInListView(true);
            Load();
        }
    }
}
