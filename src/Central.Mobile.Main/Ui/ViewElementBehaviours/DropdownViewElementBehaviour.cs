/*
 * Loads the assets related to the current workflow object for a dropdown and tracks which one is
 * selected. OnVisible reads the "task_related_asset" rows. A background task then fetches their
 * tokens, wraps each as an AssetManagement workflow object in RelatedAssets, picks out the primary
 * one and may auto-select it. Readers use LoadingTaskRunning and RelatedAssetsLock to know when
 * the list is complete. Only the selected asset's token id is persisted, and Load rebuilds the
 * object from it.
 */
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class DropdownViewElementBehaviour : ViewElementBehaviour
    {
        public Task LoadingTask { get; set; }
        public bool LoadingTaskRunning => _loadingTaskRunning;

        /// <summary>
        /// Volatile because the background task clears it while the UI thread reads it. It starts
        /// as true, so the element reads as loading until OnVisible's task ends.
        /// </summary>
        volatile bool _loadingTaskRunning = true;
        /// <summary>
        /// 0 when nothing is selected; Load treats 0 as no selection.
        /// </summary>
        public int SelectedAssetTokenId => SelectedAsset?.GetTokenId() ?? 0;
        public IWorkflowObject SelectedAsset { get; set; }

        public List<IWorkflowObject> RelatedAssets { get; set; }
        public IWorkflowObject PrimaryAsset { get; private set; }

        public object RelatedAssetsLock { get; set; } = new object();
        public bool AllowViewAsset { get; set; } = true;

        public override void OnVisible()
        {
            string assetWorkflow = "AssetManagement";

            var relatedAssetsDS = Context.GetWorkflowObject().GetContentData()["task_related_asset"];
            Services.Log.Info("DropdownViewElement", "Asset count: " + relatedAssetsDS?.Rows.Count);

            int primaryAssetTokenId = -1;
            // The list is replaced before the task starts, and the task fills it while holding
            // RelatedAssetsLock.
            RelatedAssets = new List<IWorkflowObject>();

            LoadingTask = Task.Run(() =>
            {
                lock (RelatedAssetsLock)
                {
                    // With no related-asset table the list stays empty, but the flag is still
                    // cleared and the view refreshed so it stops showing as loading.
                    if (relatedAssetsDS == null)
                    {
                        _loadingTaskRunning = false;
                        Invalidate();
                        Context.InvalidateAndRefresh();
                        return;
                    }
                    int[] ids = new int[relatedAssetsDS.Rows.Count];

                    for (int i = 0; i < relatedAssetsDS.Rows.Count; i++)
                    {
                        var dataRow = relatedAssetsDS.Rows[i];

                        int tokenId = (int)dataRow["asset_token_id"];
                        // If several rows are marked primary, the last one wins.
                        if ((bool)dataRow["is_primary"])
                        {
                            primaryAssetTokenId = tokenId;
                        }

                        ids[i] = tokenId;
                    }
                    // All tokens are fetched in one call, using the ids gathered above.
                    var getTokensResult = Services.WorkflowEngine.GetManyTokensByIds(ids);

                    // On error RelatedAssets stays empty and PrimaryAsset is not set.
                    if (getTokensResult.HasErrors())
                    {
                        Services.Log.Error("DropdownViewElement", "Error loading related assets:" + getTokensResult.GetError());
                        _loadingTaskRunning = false;
                        Invalidate();
                        Context.InvalidateAndRefresh();
                        return;
                    }
                    Services.Log.Info("LoginViewController", "Done adding related assets to list");
                    foreach (var assetToken in getTokensResult.GetValue())
                    {
                        int objectRef;
                        // A non-numeric Ref leaves objectRef at 0.
                        int.TryParse(assetToken.Ref, out objectRef);
                        var assetWfo = Services.WorkflowObjectFactory.GetNewFromTokenIdAndWorkflowIdAndRef(assetToken.TokenId, assetWorkflow, objectRef);
                        assetWfo.SetToken(assetToken);

                        RelatedAssets.Add(assetWfo);
                    }

                    Services.Log.Info("LoginViewController", "Done adding related assets to list");


                }

                // This loop runs after the lock has been released.
                foreach (var asset in RelatedAssets)
                {
                    if (primaryAssetTokenId == asset.GetTokenId())
                    {
                        Services.Log.Info("DropdownViewElement", "Setting primary asset to: " + asset.GetTokenId());
                        PrimaryAsset = asset;
                    }
                }

                // The setting must be "true" in any letter case. An asset that is already chosen,
                // for example one restored by Load, is never overwritten.
                if (Services.GlobalConfig.ContainsKey("mobile.autoSelectPrimaryAsset") && (Services.GlobalConfig["mobile.autoSelectPrimaryAsset"].ToLower() == "true" && PrimaryAsset != null && SelectedAsset == null))
                {
                    // Load primary asset and set as selected.
                    this.SelectedAsset = this.PrimaryAsset;
                }

                // Cleared only after RelatedAssets and the selection are final, and then the view
                // is redrawn.
                _loadingTaskRunning = false;
                Invalidate();
                Context.InvalidateAndRefresh();
            });
        }

        #region Overrides
        public override bool HasClick()
        {
            return false;
        }
        #endregion

        #region Lifecycle
        public override bool ShouldShow()
        {
            return true;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutInt(nameof(SelectedAssetTokenId), SelectedAssetTokenId);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            var selectedAssetTokenId = loader.GetInt(nameof(SelectedAssetTokenId));
            // Rebuilds the asset from its token id alone rather than taking it from RelatedAssets.
            SelectedAsset = selectedAssetTokenId != 0 ? Services.WorkflowObjectFactory.GetNewFromTokenId(selectedAssetTokenId, "AssetManagement") : null;
        }

        public override void Reset()
        {
            base.Reset();
            SelectedAsset = null;
            RelatedAssets = null;
            PrimaryAsset = null;
        }
        #endregion
    }
}
