/*
 * Wraps a behaviour object together with a descriptor and data source, and caches two things:
 * whether the element should exist and whether its views need rebuilding. Setting the descriptor
 * or data source, or calling an invalidate method, raises two dirty flags. Validate, reached
 * through Refresh or ForceRefresh, first runs the subclass initialisation. It then calls
 * ValidateInternal only when the element is dirty, has a data source and DoesExist is true.
 * DoesExist asks the behaviour's ShouldShow again only after a flag was raised, and saving and
 * loading are handed to the behaviour under a key prefix built by GetPersistanceId.
 */
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Utilities;
using System;
using System.Collections.Generic;
using System.Resources;
using System.Threading.Tasks;

namespace Central.Mobile.Main.Ui
{
    /// <summary>
    /// TController appears only as the parameter type of PreClick. SetBehaviour must be called with
    /// a TBehaviour before any member that reads Behaviour is used.
    /// </summary>
    public abstract class ViewElement<TBehaviour, TController> where TBehaviour : ViewElementBehaviour
    {
        /// <summary>
        /// Last ShouldShow result; it is refreshed only when DoesExist is read while
        /// _shouldShowInvalidated is set.
        /// </summary>
        private bool _doesExistResult = false;
        protected abstract bool ShouldInitialise();
        protected abstract void Initialise();
        protected abstract void ValidateInternal();
        protected abstract void RefreshViews();

        protected ViewDescriptor Descriptor { get; private set; }
        protected IDataSource DataSource { get; private set; }
        protected TBehaviour Behaviour { get; private set; }

        /// <summary>
        /// Reads the behaviour's own cached visibility, which is separate from DoesExist and from
        /// this class's flags.
        /// </summary>
        public bool IsVisible => Behaviour.SurveyQuestionVisible;

        public bool DoesExist
        {
            get
            {
                // After SetDataSource, for example, the first read calls ShouldShow and clears the
                // flag. Later reads return the stored value until something invalidates again.
                if(_shouldShowInvalidated)
                {
                    _doesExistResult = ShouldShow();
                    _shouldShowInvalidated = false;
                }

                return _doesExistResult;
            }
        }



        public void SetBehaviour(ViewElementBehaviour aBehaviour)
        {
            // Behaviour can be set only once, so a second call throws even when it passes the same
            // instance. The cast throws if the argument is not a TBehaviour.
            if (Behaviour != null)
            {
                throw new Exception("Cannot call SetBehaviour twice on one ViewElement");
            }

            Behaviour = (TBehaviour) aBehaviour;
        }

        public void SetDescriptor(ViewDescriptor aViewDescriptor)
        {
            Descriptor = aViewDescriptor;
            // Both flags are raised so the next Validate rebuilds views and asks ShouldShow again
            // against the new descriptor.
            _invalidated = true;
            _shouldShowInvalidated = true;
        }

        public ViewDescriptor GetDescriptor()
        {
            return Descriptor;
        }

        public void SetDataSource(IDataSource aDataSource)
        {
            this.DataSource = aDataSource;
            _invalidated = true;
            _shouldShowInvalidated = true;
        }
        

        protected bool ShouldShow()
        {
            return Behaviour.ShouldShow();
        }

        public bool HasClickEvent()
        {
            return this.Behaviour.HasClick();
        }

        public virtual Task<bool> PreClick(TController controller)
        {
            return null;
        }

        public virtual void PostClick()
        {

        }

        /// <summary>
        /// _invalidated gates ValidateInternal and _shouldShowInvalidated gates recomputing
        /// DoesExist. Both start true, so the first Validate does the full work.
        /// </summary>
        private bool _invalidated = true;
        private bool _shouldShowInvalidated = true;

        public void ForceRefresh()
        {
            _invalidated = true;
            _shouldShowInvalidated = true;
            // The flags are set before Validate, so this call cannot be skipped by the dirty
            // check.
            Validate();
        }

        public void Refresh()
        {
            // Leaves the flags as they are, so views are rebuilt only if something earlier
            // invalidated them.
            Validate();
        }

        public void Validate()
        {
            try
            {
                // Initialisation runs before the gate below, so it happens even when the element
                // is hidden or has no data source yet.
                if (ShouldInitialise())
                {
                    Initialise();
                }

                // Short-circuit order means DoesExist, and therefore ShouldShow, is only evaluated
                // when the element is dirty and a data source exists.
                if (!(_invalidated && DataSource != null && this.DoesExist))
                {
                    return;
                }

                // The flag is cleared before ValidateInternal runs, so if ValidateInternal throws,
                // the element is still treated as clean until the next invalidation.
                _invalidated = false;
                ValidateInternal();
            }
            catch (Exception oEx)
            {
                // The exception is logged at info level and not rethrown, so Validate never
                // reports a failure to its caller.
                Services.Log.Info("ViewElement", $"ERROR for '{Descriptor.Name}': {oEx}");
            }
        }

        public void FullInvalidate()
        {
            // Unlike Invalidate, this also lets a subclass clear its own state through
            // InvalidateInternal before the behaviour's visibility cache is cleared.
            InvalidateInternal();
            Behaviour.Invalidate();
            _invalidated = true;
            _shouldShowInvalidated = true;
        }

        public void Invalidate()
        {
            // Clears the behaviour's cached visibility, so IsVisible is evaluated again on its
            // next read.
            Behaviour.Invalidate();
            _invalidated = true;
            _shouldShowInvalidated = true;
        }

        public void OnVisible()
        {
            Behaviour.OnVisible();
        }

        protected virtual void InvalidateInternal()
        {

        }

        public bool CanGetData()
        { 
            return this.Behaviour.CanGetData();
        }

        public KeyValuePair<string, object> GetData()
        {
            return this.Behaviour.GetData();
        }

        public virtual String GetPersistanceId()
        {
            string descriptorId;
            // Chooses the id as follows. A survey question handler with a question uses the
            // question number, for example 12 gives "CQ12". Otherwise, when FormId is empty, the
            // descriptor name is used with spaces turned into hyphens, so "Site Notes" becomes
            // "Site-Notes". Otherwise FormId is used.
            if (this.Behaviour is ISurveyQuestionHandler && ((ISurveyQuestionHandler)this.Behaviour).Question != null)
            {
                var handler = this.Behaviour as ISurveyQuestionHandler;
                descriptorId = string.Format("CQ{0}", handler.Question.Number);
            }
            else if (String.IsNullOrEmpty(this.Descriptor.FormId))
            {
                descriptorId = this.Descriptor.Name.Replace(' ', '-');
            }
            else
            {
                descriptorId = this.Descriptor.FormId;
            }
            // The id is combined with the descriptor's ElementView as "VE{ElementView}_{id}", so
            // the same id under different views gives different keys.
            return string.Format("VE{0}_{1}", this.Descriptor.ElementView, descriptorId);
        }


        public void Save(ISaver saver)
        {
            try
            {
                // Load appends the same "B_" suffix, so saved and loaded keys line up. The saver
                // keeps this prefix after the call.
                saver.Prefix = GetPersistanceId()+"B_";
                Behaviour.Save(saver);
            }
            catch (Exception e)
            {
                // Failures are reported to analytics, tagged with the behaviour's type name, and
                // are not rethrown.
                var properties = new Dictionary<string, string>();
                properties["Type"] = typeof (TBehaviour).Name;
                Services.Analytics.PostError(e, "ViewElement", properties);
            }
        }

        public void Load(ILoader loader)
        {
            try
            {
                loader.Prefix = GetPersistanceId()+"B_";
                Behaviour.Load(loader);
            }
            catch (Exception e)
            {
                var properties = new Dictionary<string, string>();
                properties["Type"] = typeof (TBehaviour).Name;
                Services.Analytics.PostError(e, "ViewElement", properties);
            }
        }
    }
}
