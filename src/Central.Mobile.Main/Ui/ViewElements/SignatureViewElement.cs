/*
 * Shows the signer and the signature image, and a tap pushes a signature page that reports back
 * through MessagingCenter. The names offered come from awaiting the behaviour's
 * SignatureOfLoadTask off the UI thread. The three subscriptions are keyed to this element and
 * last until the page leaves the navigation stack, when the Disappearing handler removes them.
 * Done writes Signature and SignatureOf back into the behaviour, then refreshes the element and
 * reports the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;
using SignaturePage = Central.Mobile.Main.Forms.Signature;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // Signature (SigData: the image shown): who signed and the signature. A tap opens the Signature page and receives its messages:
    // the workflow's terms first where they apply (AcceptTOS after the name is picked), else the name is asked on appearing
    // (CancelNameSelect closes the page); Done keeps the pad's PNG, base64, as the behaviour's Signature.
    public class SignatureViewElement : TitledViewElement<SignatureViewElementBehaviour<ImageSource>>
    {
        private readonly Image _image = new Image { HeightRequest = 80 };

        protected override View CreateView()
        {
            Stack.Children.Add(_image);
            return base.CreateView();
        }

        protected override void RefreshViews()
        {
            var signature = Behaviour.Signature;
            TitleLabel.Text = Descriptor.Name;
            // A signature with a signer reads "Signed by X", one without a signer reads "Signed".
            // With no signature the text is "Not signed" when read-only or not editable, and "Tap
            // to sign" otherwise.
            TextLabel.Text = !string.IsNullOrEmpty(signature) ? string.IsNullOrEmpty(Behaviour.SignatureOf) ? "Signed" : "Signed by " + Behaviour.SignatureOf : Behaviour.ReadOnly || !Behaviour.IsEditable ? "Not signed" : "Tap to sign";
            // The same source is stored in SigData, so the behaviour holds the image that is
            // shown; an empty signature clears both.
            _image.Source = Behaviour.SigData = string.IsNullOrEmpty(signature) ? null : ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(signature)));
        }

        protected override async Task OnClick()
        {
            var names = await Task.Run(async () =>
            {
                try
                {
                    // The names are the tokens' display names, with empty ones and duplicates
                    // removed; if the load task fails, the failure is logged and the list is
                    // empty.
                    return (await Behaviour.SignatureOfLoadTask).Select(o => o.GetToken()?.DisplayName).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
                }
                catch (Exception e)
                {
                    Services.Log.Warning("SignatureViewElement", "No names to sign for: " + e.Message);
                    return new List<string>();
                }
            });
            var workflow = Context.GetWorkflowObject().GetWorkflow();
            var signed = !string.IsNullOrEmpty(Behaviour.Signature);
            // Terms come first only for an unsigned element whose details are TermsOfContract and
            // whose ShowTOS is set; the name prompt is used only when the element is unsigned and
            // no terms are shown.
            var tos = !signed && Behaviour.DetailView == SignatureViewElementBehaviour.SignatureDetails.TermsOfContract && Behaviour.ShowTOS;
            var page = new SignaturePage { SignatureOf = Behaviour.SignatureOf, PromptForName = !signed && !tos };
            page.Setup(tos ? SignaturePage.DisplayType.TOSOnly : SignaturePage.DisplayType.SignatureOnly, names, workflow);
            // An existing signature is decoded from base64 and loaded into the pad.
            if (signed)
            {
                page.LoadExistingSignature(Convert.FromBase64String(Behaviour.Signature));
            }
            // Accepting the terms switches the same page to signature-only, with the same names
            // and workflow.
            MessagingCenter.Subscribe<object>(this, SignaturePage.Messages.AcceptTOS, s => page.Setup(SignaturePage.DisplayType.SignatureOnly, names, workflow));
            MessagingCenter.Subscribe<object>(this, SignaturePage.Messages.CancelNameSelect, async s => await page.Navigation.PopAsync());
            MessagingCenter.Subscribe<object>(this, SignaturePage.Messages.Done, async s =>
            {
                // The pad image is copied into a memory stream and stored as base64, and both
                // streams are disposed afterwards.
                using (var image = await page.GetSignatureImage())
                using (var png = new MemoryStream())
                {
                    await image.CopyToAsync(png);
                    Behaviour.Signature = Convert.ToBase64String(png.ToArray());
                }
                Behaviour.SignatureOf = page.SignatureOf;
                await page.Navigation.PopAsync();
                // ForceRefresh shows the new image and text before OnValueChanged tells the form.
                ForceRefresh();
                OnValueChanged();
            });
            page.Disappearing += (s, e) =>
            {
                // Disappearing also fires when another page is pushed on top, so the subscriptions
                // are removed only once this page is no longer in the navigation stack.
                if (!Controller.Navigation.NavigationStack.Contains(page))
                {
                    MessagingCenter.Unsubscribe<object>(this, SignaturePage.Messages.AcceptTOS);
                    MessagingCenter.Unsubscribe<object>(this, SignaturePage.Messages.CancelNameSelect);
                    MessagingCenter.Unsubscribe<object>(this, SignaturePage.Messages.Done);
                }
            };
            await Controller.Navigation.PushAsync(page);
        }
    }
}
