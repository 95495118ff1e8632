/*
 * Gives a view element its page, its context and the View that CreateView builds in Initialise.
 * Validation runs the behaviour's PreRefreshViews and then the subclass's RefreshViews. An element
 * with a click event gets a tap recognizer whose handler passes a chain of checks before the
 * behaviour's Click and the subclass's OnClick run.
 */
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.Persistance;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A view element on a Xamarin.Forms page: shows its behaviour in plain controls built once by CreateView,
    // filled from the behaviour's getters by RefreshViews; a tap runs the behaviour's click, then OnClick.
    public interface IFormsViewElement : IViewElement<Page>
    {
        new Page Controller { get; set; }
        IViewElementContext Context { get; set; }
        View View { get; }
        void Save(ISaver saver);
        void Load(ILoader loader);
    }

    public abstract class FormsViewElement<TBehaviour> : ViewElement<TBehaviour, Page>, IFormsViewElement
        where TBehaviour : ViewElementBehaviour
    {
        public Page Controller { get; set; }
        public IViewElementContext Context { get; set; }
        public View View { get; private set; }

        protected abstract View CreateView();

        protected virtual Task OnClick()
        {
            return Task.CompletedTask;
        }

        public ViewElementBehaviour GetBehaviour()
        {
            return Behaviour;
        }

        public void OnValueChanged()
        {
            // Without a context, or without a form in it, the change is reported nowhere.
            if (Context != null && Context.HasForm())
            {
                Context.GetForm().OnViewElementValueChanged(Behaviour);
            }
        }

        protected override bool ShouldInitialise()
        {
            // True only until Initialise has stored a view.
            return View == null;
        }

        protected override void Initialise()
        {
            View = CreateView();
            if (HasClickEvent())
            {
                View.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await Tapped()) });
            }
        }

        protected override void ValidateInternal()
        {
            Behaviour.PreRefreshViews();
            RefreshViews();
        }

        private async Task Tapped()
        {
            // Returns early when the behaviour isn't editable, or when ShouldClick or PreClick
            // resolves false. A null task from either counts as going ahead.
            if (!HasClickEvent() || !Behaviour.IsEditable)
            {
                return;
            }
            var shouldClick = Behaviour.ShouldClick();
            if (shouldClick != null && !await shouldClick)
            {
                return;
            }
            var preClick = PreClick(Controller);
            if (preClick != null && !await preClick)
            {
                return;
            }
            var click = Behaviour.Click();
            if (click != null)
            {
                await click;
            }
            // OnClick runs after the behaviour's Click has finished, and PostClick runs only once
            // every check has passed.
            await OnClick();
            PostClick();
        }
    }
}
