using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // SimpleText, TitleAndText and its display subclasses (Link, Email, Phone, Location, State): the text under its title,
    // a headline large with its token's reference, HTML as plain text, a state in its colour. Email, phone and map taps are
    // the behaviours' own clicks; a tap on a link opens the linked token.
    public class SimpleTextViewElement : TitledViewElement<SimpleTextViewElementBehaviour>
    {
        private bool IsHeadline => Descriptor.ElementView == ViewDescriptor.ID_HEADLINETEXTVIEW;

        protected override View CreateView()
        {
            if (IsHeadline)
            {
                TextLabel.FontSize = 20;
                TextLabel.FontAttributes = FontAttributes.Bold;
            }
            return base.CreateView();
        }

        protected override void RefreshViews()
        {
            if (!(Behaviour is TitleAndTextViewElementBehaviour titled))
            {
                TextLabel.Text = Behaviour.GetText(IsHeadline ? SimpleTextViewElementBehaviour.Prefix.TokenRef : SimpleTextViewElementBehaviour.Prefix.FieldName);
                return;
            }
            TitleLabel.Text = titled.GetTitle();
            var text = titled.GetText();
            TextLabel.Text = Descriptor.ElementView != ViewDescriptor.ID_TITLE_AND_HTML_VIEW ? text
                : WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, @"<(br|/p|/div|/li|/h\d)\b[^>]*>", "\n"), "<[^>]*>", "")).Trim();
            if (Behaviour is StateViewElementBehaviour state && state.GetColor() is int c && c != 0)
            {
                TextLabel.TextColor = Color.FromRgb(c >> 16 & 255, c >> 8 & 255, c & 255);
            }
        }

        protected override async Task OnClick()
        {
            if (Behaviour is LinkViewElementBehaviour link)
            {
                await TokenDetail.Open(Controller, await (link.LoadLinkTask ?? Task.Run(() => link.GetWorkflowObject())));
            }
        }
    }
}
