/*
 * Represents a link to another workflow object. The target is chosen by the descriptor's Workflow
 * binding together with either a fixed HardRef or a ref read from the data source.
 * GetWorkflowObject resolves the target and reuses the cached object while the workflow and ref
 * still match. OnVisible can start that load in the background, and HasClick disables the link
 * when the target is already on the workflow view stack.
 */
using Central.Mobile.Main.Ui.Persistance;
using System.Threading.Tasks;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class LinkViewElementBehaviour : TitleAndTextViewElementBehaviour
    {
        IWorkflowObject _workflowObject = null;

        /// <summary>
        /// Null until the first OnVisible reads the setting; later calls keep that answer.
        /// </summary>
        public bool? IsAsyncLoading { get; set; } = null;
        public Task<IWorkflowObject> LoadLinkTask { get; set; }

        #region Overrides

        public override void OnVisible()
        {
            if (IsAsyncLoading == null)
            {
                // Any value above 0 turns on background loading.
                IsAsyncLoading = Services.Loader.GetInt(1, "async_loading_from_detail") > 0;
            }

            if (IsAsyncLoading.Value)
            {
                LoadLinkTask = Task.Run(() =>
                {
                    return GetWorkflowObject();
                });
            }
        }

        public override bool HasClick()
        {
            var workflowObject = GetWorkflowObject();
            // Prevents opening an object whose token is already on the view stack.
            foreach (var item in Services.CentralInstance.WorkflowViewStack)
            {
                if (item.GetTokenId() == workflowObject.GetTokenId())
                {
                    return false;
                }
            }
            return true;
        }
        #endregion

        public IWorkflowObject GetWorkflowObject()
        {
            var workflow = Descriptor.GetBinding(ViewDescriptor.BindingType.Workflow).Element;
            int refId;

            if (Descriptor.Bindings.ContainsKey(ViewDescriptor.BindingType.HardRef))
            {
                // Convert.ToInt32 throws if the binding text is not an integer.
                refId = System.Convert.ToInt32(Descriptor.GetBinding(ViewDescriptor.BindingType.HardRef).Element);
            }
            else
            {
                refId = System.Convert.ToInt32(DataSource.GetValue(Descriptor, ViewDescriptor.BindingType.Ref).ToString());
            }

            return LoadWorkflowObject(workflow, refId);
        }

        private IWorkflowObject LoadWorkflowObject(string workflow, int @ref)
        {
            // The cached object is reused only when both the workflow and the ref match; otherwise
            // a new one is created.
            if (_workflowObject == null || (_workflowObject.GetWorkflow() != workflow || _workflowObject.GetRef() != @ref))
            {
                _workflowObject = Services.WorkflowObjectFactory.GetNewFromRef(@ref, workflow);
            }
            _workflowObject.GetCachedContentData();

            return _workflowObject;
        }
    }
}
