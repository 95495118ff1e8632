/*
 * Subclasses add behaviours with AddBehaviours and then call ShowViewElements to build an element
 * per behaviour. InvalidateAndRefresh later re-renders every shown element on the UI thread. The
 * page is also the context for elements and behaviours: behaviour lookups by descriptor, name,
 * form id or type, the optional Form that filters and observes elements, subcontext names and a
 * string dictionary of persistant data. Behaviours holds every created behaviour, while
 * ViewElements holds only those whose element got a view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui;
using Central.Mobile.Main.Ui.ViewElements;
using Xamarin.Forms;

namespace Central.Mobile.Main.Forms
{
    // A page of view elements (custom_view rows over a data source): the context their behaviours work in.
    public abstract class ViewElementsPage : ContentPage, IViewElementContext
    {
        /// <summary>
        /// Static, so one instance is shared by every page.
        /// </summary>
        private static readonly IViewElementBehaviourServices BehaviourServices = new DeviceBehaviourServices();

        private readonly List<string> _subcontexts = new List<string>();
        private readonly Dictionary<string, string> _persistantData = new Dictionary<string, string>();
        private Form _form;

        /// <summary>
        /// Subclasses place this layout in their Content; ShowViewElements fills it.
        /// </summary>
        protected readonly StackLayout ElementsLayout = new StackLayout();
        protected readonly List<ViewElementBehaviour> Behaviours = new List<ViewElementBehaviour>();
        protected readonly List<IFormsViewElement> ViewElements = new List<IFormsViewElement>();
        protected IWorkflowObject WorkflowObject;

        protected ViewElementsPage(IWorkflowObject workflowObject)
        {
            WorkflowObject = workflowObject;
        }

        /// <summary>
        /// True after the page is popped. It is false while the page is covered by a pushed page.
        /// </summary>
        protected bool IsRemoved => !Navigation.NavigationStack.Contains(this);

        // Creates and initialises the behaviours of the descriptors; none is shown yet.
        protected void AddBehaviours(IEnumerable<ViewDescriptor> descriptors, IDataSource dataSource)
        {
            var added = new List<ViewElementBehaviour>();
            foreach (var descriptor in descriptors)
            {
                // The factory may return null for an ElementView it does not know; such a
                // descriptor gets no behaviour.
                var behaviour = ViewElementFactory.CreateBehaviour(descriptor.ElementView);
                if (behaviour != null)
                {
                    behaviour.Init(BehaviourServices, dataSource, descriptor, this);
                    added.Add(behaviour);
                }
            }
            // The whole batch joins Behaviours before any Initialise runs, so one behaviour's
            // Initialise can find the others through the page's lookups.
            Behaviours.AddRange(added);
            added.ForEach(b => b.Initialise());
        }

        // Shows an element for each behaviour that has one, in order.
        protected void ShowViewElements()
        {
            ElementsLayout.Children.Clear();
            ViewElements.Clear();
            foreach (var behaviour in Behaviours)
            {
                ShowNewViewElement(behaviour);
            }
        }

        public void ShowNewViewElement(ViewElementBehaviour behaviour)
        {
            // Three checks stop an element: a form veto, no element from the factory, and no view.
            // In each case the behaviour stays in Behaviours but gets no element.
            if (_form != null && !_form.ShouldShowViewElement(behaviour))
            {
                return;
            }
            var element = ViewElementFactory.CreateElement(behaviour);
            if (element == null)
            {
                return;
            }
            element.SetBehaviour(behaviour);
            element.SetDescriptor(behaviour.Descriptor);
            element.SetDataSource(behaviour.GetDataSource());
            element.Controller = this;
            element.Context = this;
            element.Refresh();
            if (element.View == null)
            {
                return;
            }
            // A non-existing or invisible element is hidden instead of left out, so a later
            // refresh can show it.
            element.View.IsVisible = element.DoesExist && element.IsVisible;
            ViewElements.Add(element);
            ElementsLayout.Children.Add(element.View);
            element.OnVisible();
            // The form is told only about elements that were actually added.
            _form?.OnShowNewViewElement(behaviour);
        }

        public void InvalidateViewElementBehaviour(ViewElementBehaviour behaviour)
        {
            foreach (var element in ViewElements.Where(e => e.GetBehaviour() == behaviour))
            {
                element.Invalidate();
            }
        }

        public void InvalidateAndRefresh()
        {
            // The work is queued on the main thread, so it runs after the caller returns.
            Device.BeginInvokeOnMainThread(() =>
            {
                foreach (var element in ViewElements)
                {
                    element.Invalidate();
                    element.Refresh();
                    element.View.IsVisible = element.DoesExist && element.IsVisible;
                }
            });
        }

        public void AddSubcontext(string subcontext)
        {
            _subcontexts.Add(subcontext);
        }

        public List<string> GetSubcontexts()
        {
            return _subcontexts;
        }

        public ViewElementBehaviour GetBehaviour(ViewDescriptor compareDescriptor)
        {
            // Uses the descriptor's Equals and returns the first match, or null.
            return Behaviours.FirstOrDefault(b => compareDescriptor.Equals(b.Descriptor));
        }

        public TBehaviour GetBehaviour<TBehaviour>(string name) where TBehaviour : ViewElementBehaviour
        {
            return Behaviours.OfType<TBehaviour>().FirstOrDefault(b => b.Descriptor.Name == name);
        }

        public TBehaviour GetBehaviour<TBehaviour, TSubcontext>(string name)
            where TBehaviour : ViewElementBehaviour
            where TSubcontext : ViewDescriptorSubcontext
        {
            return Behaviours.OfType<TBehaviour>().FirstOrDefault(b => b.Descriptor.Name == name && b.Descriptor.SubContext is TSubcontext);
        }

        public TBehaviour GetBehaviourFromId<TBehaviour>(string id, string context = null) where TBehaviour : ViewElementBehaviour
        {
            // A null context matches any context.
            return Behaviours.OfType<TBehaviour>().FirstOrDefault(b => b.Descriptor.FormId == id && (context == null || b.Descriptor.Context == context));
        }

        public List<T> GetBehaviours<T>()
        {
            // T may be an interface such as ISurveyQuestionHandler. The result is a new list, so
            // changing it leaves Behaviours alone.
            return Behaviours.OfType<T>().ToList();
        }

        public Dictionary<string, string> GetPersistantData()
        {
            // Returns the live dictionary; FormPage.Restore writes into it directly.
            return _persistantData;
        }

        public IWorkflowObject GetWorkflowObject()
        {
            return WorkflowObject;
        }

        public virtual Task<bool> OnConfirmPressed()
        {
            // Returns false here; FormPage overrides it to validate and confirm its form.
            return Task.FromResult(false);
        }

        public void Dismiss()
        {
            Device.BeginInvokeOnMainThread(async () => await Navigation.PopAsync());
        }

        public void SetForm(Form form)
        {
            // Must be set before ShowViewElements, or ShouldShowViewElement is not applied to the
            // elements.
            _form = form;
        }

        public bool HasForm()
        {
            return _form != null;
        }

        public Form GetForm()
        {
            return _form;
        }
    }
}
