/*
 * Button behaviour that always shows and runs the context's confirm flow when pressed. On success
 * it records the workflow token id on the central instance and dismisses the context, returning
 * whether confirmation succeeded. AddClicked is a settable flag that nothing in this class reads.
 */
using System;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class AddTimeBillingButtonViewElementBehaviour : ViewElementBehaviour
    {
        public bool AddClicked { get; set; }

        public override bool HasClick()
        {
            return false;
        }
        public async System.Threading.Tasks.Task<bool> OnButtonPress()
        {
            try
            {
                bool success = await Context.OnConfirmPressed();

                if (success)
                {
                    Services.CentralInstance.TokenIdToReopen = Context
                        .GetWorkflowObject().GetTokenId();
                    Context.Dismiss();
                }
                return success;
            }
            catch (Exception oEx)
            {
                // The error is logged under the class name and rethrown, so the caller still sees
                // the failure.
                Services.Log.Error(nameof(AddTimeBillingButtonViewElementBehaviour), "ERROR in OnButtonPress:" + oEx);
                throw;
            }
        }
        public override bool ShouldShow()
        {
            return true;
        }
    }
}
