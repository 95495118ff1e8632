/*
 * Delegates a view element to a CustomViewInitialiser that is created from the name in the
 * CustomViewName binding. The first GetDetailText call starts a background task that computes the
 * detail text, sets the loaded flag and calls the refresh callback. Until then, callers get
 * "Loading...". Invalidate clears the flag and the task, so the next call loads again.
 * GetCustomView waits for any pending load before asking for the view.
 */
using Central.Mobile.Main.Ui.CustomViewInitialisers;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class CustomViewInitialiserViewElementBehaviour : ViewElementBehaviour
    {
        public delegate void RefreshOnMainThread();

        /// <summary>
        /// Volatile because the background task writes it while the UI thread reads it.
        /// </summary>
        private volatile string _detailText = "Loading...";
        Task<string> _detailTextLoader = null;
        public Task<string> DetailTextLoader { get { return _detailTextLoader; } set { _detailTextLoader = value; } }

        private CustomViewInitialiser _customView;
        private volatile bool _loaded = false;

        public string CustomViewName { get; set; }

        protected override void PreInitialise()
        {
            CustomViewName = Descriptor.GetBinding(ViewDescriptor.BindingType.CustomViewName).Element;
            _customView = CustomViewInitialiser.CreateCustomViewFromName(CustomViewName);
            if (_customView == null)
            {
                Services.Log.Error("CustomViewInitialiser", "CreateCustomViewFromName returned null. Input: " + CustomViewName);
            }
            _customView?.Initialise(Context.GetWorkflowObject(), Context);
        }

        public override bool HasClick()
        {
            return true;
        }

        public override bool ShouldShow()
        {
            return _customView.ShouldShow(Context);
        }

        public override void Invalidate()
        {
            _loaded = false;
            _detailTextLoader = null;
        }

        /// <summary>
        /// When no initialiser was created, an error text is returned and no task is started.
        /// </summary>
        public string GetDetailText(RefreshOnMainThread refresh)
        {
            if (_customView == null)
            {
                _detailText = "Error showing";
                _loaded = true;
            }

            if (!_loaded && _detailTextLoader == null)
            {
                _detailTextLoader = Task.Run<string>(() =>
                {
                    _detailText = _customView.GetDetailText(Context.GetWorkflowObject(), Context);
                    _loaded = true;
                    // The callback runs on the thread-pool thread, so the delegate must move work
                    // to the main thread itself.
                    refresh();
                    return _detailText;
                });
            }
            // Returns the current text without waiting. After Invalidate, this is the previous
            // text until the new load finishes.
            return _detailText;
        }

        /// <summary>
        /// Any failure is logged and rethrown to the caller.
        /// </summary>
        public async Task<ICustomView> GetCustomView()
        {
            try
            {
                if (_detailTextLoader != null)
                {
                    await _detailTextLoader;
                }

                ICustomView newCustViewController = _customView.GetCustomView();
                if (newCustViewController != null)
                {
                    newCustViewController.SetWorkflowObject(Context.GetWorkflowObject());
                    // A view context is set only when the view does not already have one.
                    if (newCustViewController.GetViewContext() == null)
                        newCustViewController.SetViewContext(Context);
                }
                return newCustViewController;
            }
            catch (System.Exception ex)
            {
                Services.Log.Error("LoginViewController", "ERROR in GetCustomView:" + ex);
                throw;
            }
        }

        public string GetTitleText()
        {
            return _customView.GetTitleText();
        }
    }
}
