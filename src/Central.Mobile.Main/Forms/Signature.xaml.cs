/*
 * A Xamarin.Forms page that shows a terms-of-service web view, a signature pad, or both, depending
 * on the mode passed to Setup. It reports the user's choices through MessagingCenter rather than
 * through return values. Setup has to run before the page is shown: it sets which parts are
 * visible, copies the candidate signer names and loads the terms URL from Services.GlobalConfig.
 * PromptSignatureOf, the name chooser, runs when the accept button is clicked, or once on
 * appearing when PromptForName is set. Callers read the drawing through GetSignatureImage or the
 * points and size properties, or show a stored image with LoadExistingSignature.
 */
using SignaturePad.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Central.Mobile.Main.Forms
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Signature : ContentPage
    {
        DisplayType _displayType;

        List<string> _signatureOfNames;

        /// <summary>
        /// While true, the Navigating handler lets the web view load. Setup sets it just before
        /// assigning the terms URL and the Navigated handler resets it, so only that first load is
        /// let through.
        /// </summary>
        bool _loadingTOS = false;

        /// <summary>
        /// Text of the extra action sheet entry that switches to typing a name. The constructor
        /// replaces it when the config key mobile.signatureOf.otherLabel exists.
        /// </summary>
        string _otherSignatureLabel = "Other";

        public string SignatureOf
        {
            get
            {
                return SignatureOfLabel.Text;
            }
            set
            {
                SignatureOfLabel.Text = value;
            }
        }

        public IEnumerable<string> SignatureOfNames
        {
            get
            {
                return _signatureOfNames;
            }
        }

        public bool SignatureSet
        {
            get
            {
                // True when the pad has strokes, or when a stored signature image is visible and
                // has a source, as after LoadExistingSignature.
                return !SignaturePad.IsBlank || (SignatureImage.IsVisible && SignatureImage.Source != null);
            }
        }

        public IEnumerable<Point> SignaturePoints
        {
            get
            {
                return SignaturePad.Points;
            }
        }

        public double SignatureWidth
        {
            get
            {
                return SignaturePad.Width;
            }
        }

        public double SignatureHeight
        {
            get
            {
                return SignaturePad.Height;
            }
        }

        public DisplayType PageDisplayType
        {
            get
            {
                return _displayType;
            }
        }

        public ImageSource SignatureBGImage
        {
            get
            {
                return SignatureImage.Source;
            }
            set
            {
                SignatureImage.Source = value;
            }
        }

        public bool PromptForName { get; set; }

        /// <summary>
        /// Width that GetSignatureImage scales the exported image down to. Pads at or below this
        /// width are exported at scale 1.
        /// </summary>
        public float MaxSignatureWidth {get;set;} = 200;

        public enum DisplayType
        {
            Default,
            TOSOnly,
            SignatureOnly
        }

        /// <summary>
        /// All three messages are sent with this one shared Sender object, so subscribers match on
        /// it together with the message string.
        /// </summary>
        public static class Messages
        {
            public static object Sender { get; } = new object();

            public const string AcceptTOS = nameof(AcceptTOS);

            public const string CancelNameSelect = nameof(CancelNameSelect);

            public const string Done = nameof(Done);
        }

        public Signature()
        {
            InitializeComponent();

            TOSWebView.Navigating += (s, e) =>
            {
                if (_loadingTOS)
                {
                    return;
                }

                // Outside the initial load, links starting with http open in the system browser
                // and every navigation is cancelled, so the embedded view stays on the terms page.
                if (e.Url.StartsWith("http"))
                {
                    try
                    {
                        Device.OpenUri(new Uri(e.Url));
                    }
                    catch (Exception)
                    {
                        //empty trycatch to suppress annoying error reporting
                    }

                    e.Cancel = true;
                }
                else
                {
                    e.Cancel = true;
                }
            };

            TOSWebView.Navigated += (s, e) =>
            {
                _loadingTOS = false;
            };

            if (Services.GlobalConfig.ContainsKey("mobile.signatureOf.otherLabel"))
            {
                _otherSignatureLabel = Services.GlobalConfig["mobile.signatureOf.otherLabel"];
            }
        }

        public void Setup(DisplayType displayType, IEnumerable<string> signatureOfNames, string workflowId)
        {
            // Visibility is reset first, so each Setup starts with the pad showing, the stored
            // image hidden and Done hidden until a stroke completes.
            SignaturePadLayout.IsVisible = true;
            SignatureLayout.IsVisible = false;
            DoneButton.IsVisible = false; 

            switch (displayType)
            {
                case DisplayType.Default:
                    {
                        TOSWebView.IsVisible = true;
                        AcceptButton.IsVisible = false;
                        break;
                    }
                case DisplayType.TOSOnly:
                    {
                        TOSWebView.IsVisible = true;
                        AcceptButton.IsVisible = true;
                        SignaturePadLayout.IsVisible = false;
                        SignatureLayout.IsVisible = false;
                        break;
                    }
                case DisplayType.SignatureOnly:
                    {
                        TOSWebView.IsVisible = false;
                        AcceptButton.IsVisible = false;
                        // The pad is stretched to fill the page and captioned with the current
                        // SignatureOf, so SignatureOf must be set before Setup for the caption to
                        // show.
                        SignaturePadLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                        SignatureLayout.VerticalOptions = LayoutOptions.FillAndExpand;
                        SignaturePad.StrokeWidth = 5;
                        SignaturePad.CaptionText = SignatureOf;
                        break;
                    }
            }
            _displayType = displayType;

            // The names are copied into a new list, so later changes to the caller's sequence do
            // not reach the action sheet.
            _signatureOfNames = new List<string>();
            foreach (var signatureOfName in signatureOfNames)
            {
                _signatureOfNames.Add(signatureOfName);
            }

            if (TOSWebView.IsVisible)
            {
                var tosURL = Services.GlobalConfig[$"{workflowId}.TOS.NavigateUrl"];

                // With a null or empty URL the web view gets no source, and _loadingTOS stays
                // false.
                if (!string.IsNullOrEmpty(tosURL))
                {
                    _loadingTOS = true;

                    TOSWebView.Source = new UrlWebViewSource
                    {
                        Url = tosURL
                    };
                }
            }

            if (AcceptButton.IsVisible)
            {
                if (Services.GlobalConfig.ContainsKey($"{workflowId}.TOS.AgreeButtonText"))
                {
                    AcceptButton.Text = Services.GlobalConfig[$"{workflowId}.TOS.AgreeButtonText"];
                }
            }
        }

        public void LoadExistingSignature(byte[] bytes)
        {
            SignatureLayout.IsVisible = true;
            SignaturePadLayout.IsVisible = false;

            // The factory builds a new MemoryStream over the same bytes each time the image source
            // is read.
            SignatureImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
        }

        public async Task<Stream> GetSignatureImage()
        {
            float constrainedWidthScale = 1;

            if (SignaturePad.Width > MaxSignatureWidth)
            {
                // Example: a pad 400 wide with the default maximum of 200 gives a scale of 0.5, so
                // the PNG comes out 200 wide with its height also halved.
                constrainedWidthScale = MaxSignatureWidth / (float)SignaturePad.Width;
            }

            var imageConstructionSettings = new ImageConstructionSettings
            {
                BackgroundColor = Color.White,
                StrokeColor = Color.Black,
                ShouldCrop = false,
                DesiredSizeOrScale = new SizeOrScale(constrainedWidthScale, SizeOrScaleType.Scale)
            };

            return await SignaturePad.GetImageStreamAsync(SignatureImageFormat.Png, imageConstructionSettings);
        }

        public async Task<string> PromptSignatureOf()
        {
            // The action sheet and prompt are UI calls, so the work runs on the main thread and
            // callers can await this from any thread.
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The list is copied so that appending the Other label leaves the stored names
                // unchanged.
                var signatureOfNames = new List<string>(_signatureOfNames);
                signatureOfNames.Add(_otherSignatureLabel);

            // Returns the cancel button's text, "Cancel", when that button is pressed, which is
            // why the callers test for that string.
            var name = await DisplayActionSheet("Signature Of", "Cancel", null, signatureOfNames.ToArray());

                if (name == _otherSignatureLabel)
                {
                    // Free-text prompt prefilled with the current SignatureOf. A maxLength of -1
                    // sets no limit, and cancelling yields null.
                    return await DisplayPromptAsync("Signature Of", "Enter a name", "OK", "Cancel", null, -1, null, SignatureOf);
                }
                else
                {
                    return name;
                }
            });
        }

        async void AcceptButton_Clicked(object sender, EventArgs e)
        {
            var name = await PromptSignatureOf();

            // Null, empty or "Cancel" all count as cancellation, so a signer literally named
            // "Cancel" cannot be accepted.
            if (string.IsNullOrEmpty(name) || name == "Cancel")
            {
                MessagingCenter.Send(Messages.Sender, Messages.CancelNameSelect);
            }
            else
            {
                // The name goes into the label before AcceptTOS is sent, so subscribers can read
                // SignatureOf when they handle it.
                SignatureOf = name;
                MessagingCenter.Send(Messages.Sender, Messages.AcceptTOS);
            }
        }

        void Clear_Tapped(object sender, EventArgs e)
        {
            // Returns the page to drawing mode. The pad's Cleared event then hides Done.
            SignatureLayout.IsVisible = false;
            SignatureImage.Source = null;
            SignaturePad.Clear();
            SignaturePadLayout.IsVisible = true;
        }

        void Done_Tapped(object sender, EventArgs e)
        {
            MessagingCenter.Send(Messages.Sender, Messages.Done);
        }

        async void ContentPage_Appearing(object sender, EventArgs e)
        {
            if (PromptForName == true)
            {
                var name = await PromptSignatureOf();

                if (string.IsNullOrEmpty(name) || name == "Cancel")
                {
                    MessagingCenter.Send(Messages.Sender, Messages.CancelNameSelect);
                }
                else
                {
                    SignatureOf = name;
                }
            }

            // Reset after every appearance, so the prompt runs only once after the flag is set and
            // not each time the page reappears.
            PromptForName = false;
        }

        void SignaturePad_StrokeCompleted(System.Object sender, System.EventArgs e)
        {
            // Done appears once a completed stroke makes SignatureSet true.
            DoneButton.IsVisible = SignatureSet;
        }

        void SignaturePad_Cleared(System.Object sender, System.EventArgs e)
        {
            DoneButton.IsVisible = false;
        }
    }
}
