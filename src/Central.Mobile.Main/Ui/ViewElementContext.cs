/*
 * Context shared by view elements. It holds subcontext names, persistent string data, the workflow
 * object and an optional Form. It finds ViewElementBehaviour instances by descriptor, by name
 * (optionally narrowed by a subcontext type), by id with an optional context, or as all behaviours
 * of a type. It also drives screen-level actions: confirm, dismiss, invalidate-and-refresh, and
 * showing or invalidating a single element's behaviour.
 */
using Central.Mobile.Main.Ui.ViewElements;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui
{
    public interface IViewElementContext
    {
        void AddSubcontext(string subcontext);
        List<string> GetSubcontexts();
        ViewElementBehaviour GetBehaviour(ViewDescriptor compareDescriptor);
        Dictionary<string, string> GetPersistantData();
        IWorkflowObject GetWorkflowObject();
        Task<bool> OnConfirmPressed();
        TBehaviour GetBehaviour<TBehaviour>(string name) where TBehaviour : ViewElementBehaviour;
        TBehaviour GetBehaviour<TBehaviour, TSubcontext>(string name)
            where TBehaviour : ViewElementBehaviour
            where TSubcontext : ViewDescriptorSubcontext;

        /// <summary>
        /// context defaults to null, so callers may look up an id without naming a context.
        /// </summary>
        TBehaviour GetBehaviourFromId<TBehaviour>(string id, string context = null)
            where TBehaviour : ViewElementBehaviour;
        List<T> GetBehaviours<T>();
        void Dismiss();
        void InvalidateAndRefresh();
        void SetForm(Form form);
        bool HasForm();
        Form GetForm();
        void ShowNewViewElement(ViewElementBehaviour behaviour);
        void InvalidateViewElementBehaviour(ViewElementBehaviour behaviour);
    }
}
