using System;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Model;
using Central.Mobile.Main.Ui.Forms;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Form_Actions
{
    // Asks the kind of line, opens the billing form over the page with the values the form filled in, and adds the line it gives.
    public class PageAddBillingAction : AddBillingAction
    {
        /// <summary>
        /// The chosen index is cast straight to Billing.ItemType, so this order must match that
        /// enum's values.
        /// </summary>
        private static readonly string[] Types = { "Time", "Inventory", "Non-Inventory" };

        /// <summary>
        /// async void, so the caller returns at the first await. Completion is reported through
        /// Form.FormActionCompleted instead.
        /// </summary>
        protected override async void Execute(IViewElementContext context)
        {
            var page = (Page)context;
            var index = Array.IndexOf(Types, await page.DisplayActionSheet(GetDisplayText(), "Cancel", null, Types));
            // Cancel, or dismissing the sheet, gives a value that is not in Types, so the index is
            // -1.
            if (index < 0)
            {
                return;
            }
            Type = (Billing.ItemType)index;
            var form = NewForm(Type, StartTime, Duration);
            BillingItem = await Open(page, context.GetWorkflowObject(), form, "Add");
            if (BillingItem != null)
            {
                Form.FormActionCompleted(this);
            }
        }

        // A billing form for a line of the type, with the values the work log gave this action (PreExecuteAction).
        public BillingForm NewForm(Billing.ItemType type, DateTime startTimeUtc, int duration)
        {
            var form = (BillingForm)FormHelper.GetNewForm("billing");
            form.ChargeMarkupScaleId = ChargeMarkupScaleId;
            form.InventoryMarkupScaleId = InventoryMarkupScaleId;
            form.BillingTimeIncrements = BillingTimeIncrements;
            form.TaxInclusive = TaxInclusive;
            form.WorkerGroupRef = WorkerGroupRef;
            form.WorkerUserRef = WorkerUserRef;
            form.ChargeClient = ChargeClient;
            form.Type = type;
            form.InitValues(startTimeUtc, duration);
            return form;
        }

        // Shows the billing form with its line total as the title; its button checks the line (Validate, CheckIfLocked) and answers it.
        // Null when the user goes back instead.
        public static async Task<Billing> Open(Page from, IWorkflowObject workflowObject, BillingForm form, string button)
        {
            // Continuations run asynchronously, so the awaiting code never runs inside the click
            // or Disappearing handler that completes the task.
            var done = new TaskCompletionSource<Billing>(TaskCreationOptions.RunContinuationsAsynchronously);
            Attach(await FormPage.Push(from, workflowObject, form), form, button, done);
            return await done.Task;
        }

        // A page restored after the app slept (App.OnResume) takes over from the one it replaces.
        private static void Attach(FormPage page, BillingForm form, string button, TaskCompletionSource<Billing> done)
        {
            page.Title = form.LineTotalString();
            form.LineTotalUpdated += (s, e) => page.Title = form.LineTotalString();
            var accept = new ToolbarItem { Text = button, StyleId = "BillingDone" };
            accept.Clicked += async (s, e) =>
            {
                // Ignores further taps once a result has been set.
                if (done.Task.IsCompleted)
                {
                    return;
                }
                var error = form.Validate();
                error = string.IsNullOrEmpty(error) ? form.CheckIfLocked() : error;
                if (!string.IsNullOrEmpty(error))
                {
                    await page.DisplayAlert("Billing", error, "OK");
                    return;
                }
                done.TrySetResult(form.BillingItem());
                // The result is set before popping, so the Disappearing handler's null result is
                // ignored.
                await page.Navigation.PopAsync();
            };
            page.ToolbarItems.Add(accept);
            page.InvalidateAndRefresh();
            page.Disappearing += (s, e) =>
            {
                var stack = page.Navigation.NavigationStack;
                // The page is still on the stack, so another page was pushed over it rather than
                // it being closed.
                if (stack.Contains(page))
                {
                    return;
                }
                // Only a different BillingForm counts as a replacement; otherwise leaving the page
                // means the user went back.
                if (stack.LastOrDefault() is FormPage restored && restored.GetForm() is BillingForm restoredForm && restoredForm != form)
                {
                    Attach(restored, restoredForm, button, done);
                }
                else
                {
                    done.TrySetResult(null);
                }
            };
        }
    }
}
