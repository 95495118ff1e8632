/*
 * Behaviour for an accept button that always shows and reports no click through HasClick; it runs
 * the confirm flow through OnAcceptButtonPress instead. A successful confirmation records the
 * workflow's token id on the central instance and dismisses the context. An optional custom text
 * replaces the descriptor name as the label and is persisted only when set.
 */
using System;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class AcceptButtonViewElementBehaviour : ViewElementBehaviour
    {
        private string _customText = null;

        public override bool HasClick()
        {
            return false;
        }
        public async System.Threading.Tasks.Task<bool> OnAcceptButtonPress()
        {
            try
            {
                // The token id is stored only after confirmation returns true. Any exception is
                // logged and rethrown to the caller.
                bool success = await Context.OnConfirmPressed();

                if (success)
                {
                    Services.CentralInstance.TokenIdToReopen = Context.GetWorkflowObject().GetTokenId();
                    Context.Dismiss();
                }
                return success;
            }
            catch (Exception oEx)
            {
                Services.Log.Error("LoginViewController", "ERROR in OnAcceptButtonPress:" + oEx);
                throw;
            }
        }
        public override bool ShouldShow()
        {
            return true;
        }

        public string GetText()
        {
            return _customText??this.Descriptor.Name;
        }

        public void SetCustomText(string customText)
        {
            _customText = customText;
        }

        public override void Save(Persistance.ISaver saver)
        {
            base.Save(saver);
            // The key is left out when there is no custom text, so Load keeps _customText null.
            if(_customText!=null)
                saver.PutString("CustomText", _customText);
        }

        public override void Load(Persistance.ILoader loader)
        {
            base.Load(loader);
            if (loader.ContainsKey("CustomText")) _customText = loader.GetString("CustomText");
        }

        public override void Reset()
        {
            base.Reset();
            _customText = null;
        }
    }
}
