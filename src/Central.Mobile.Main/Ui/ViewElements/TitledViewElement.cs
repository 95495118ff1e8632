using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The layout most display elements share: a bold title over a text, in a stack that a subclass may add to.
    public abstract class TitledViewElement<TBehaviour> : FormsViewElement<TBehaviour> where TBehaviour : ViewElementBehaviour
    {
        protected Label TitleLabel { get; } = new Label { FontAttributes = FontAttributes.Bold };
        protected Label TextLabel { get; } = new Label();
        protected StackLayout Stack { get; } = new StackLayout();

        protected override View CreateView()
        {
            Stack.Children.Insert(0, TitleLabel);
            Stack.Children.Insert(1, TextLabel);
            return Stack;
        }
    }
}
