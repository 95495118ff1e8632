using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // An element that takes input: Fill sets its controls from the behaviour without echoing them back; a user edit
    // goes through Edit (or EditAsync for work that may call the server), which writes the behaviour, tells the form
    // and refreshes the page's elements.
    public abstract class InputViewElement<TBehaviour> : FormsViewElement<TBehaviour> where TBehaviour : ViewElementBehaviour
    {
        private bool _filling;

        protected readonly Label TitleLabel = new Label();

        protected string TitleText => Title() + (Behaviour.IsRequired ? " *" : "");

        protected virtual string Title()
        {
            return Descriptor.Name;
        }

        protected abstract void Fill();

        protected override void RefreshViews()
        {
            _filling = true;
            try
            {
                TitleLabel.Text = TitleText;
                Fill();
            }
            finally
            {
                _filling = false;
            }
        }

        protected void Edit(Action write)
        {
            if (!_filling)
            {
                write();
                Edited();
            }
        }

        protected async void EditAsync(Action write)
        {
            if (!_filling)
            {
                await Task.Run(write);
                Edited();
            }
        }

        // the form may have changed other behaviours too (e.g. the end time after the duration), so every element is refreshed
        private void Edited()
        {
            OnValueChanged();
            Context.InvalidateAndRefresh();
        }

        // Refreshes the element on the UI thread, e.g. when the behaviour has loaded something in the background.
        protected void RefreshLater()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Invalidate();
                Refresh();
            });
        }

        protected static StackLayout Row(params View[] views)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            foreach (var view in views)
            {
                row.Children.Add(view);
            }
            return row;
        }
    }
}
