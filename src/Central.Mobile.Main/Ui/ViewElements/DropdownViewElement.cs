/*
 * Shows "(none)" followed by the behaviour's related assets, each named by its token's display
 * name or else prefix plus ref. While the loading task runs, the list is empty and the picker is
 * disabled, with "(loading...)" in its title. A continuation on each new loading task asks for a
 * later refresh. The View Asset button sends the selected token id as an OpenAssetDetails message.
 */
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // The asset a work log is about, picked from the task's related assets (or none); the picked one can be opened.
    public class DropdownViewElement : InputViewElement<DropdownViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();
        private readonly Button _view = new Button { Text = "View Asset" };
        /// <summary>
        /// Mirrors the picker after its leading "(none)" item: picker index n is _assets[n-1].
        /// </summary>
        private List<IWorkflowObject> _assets = new List<IWorkflowObject>();
        /// <summary>
        /// The loading task that already has a continuation, so each new task gets exactly one.
        /// </summary>
        private System.Threading.Tasks.Task _awaited;

        protected override View CreateView()
        {
            _picker.SelectedIndexChanged += (s, e) =>
            {
                if (_picker.SelectedIndex >= 0)
                {
                    Edit(() => Behaviour.SelectedAsset = _picker.SelectedIndex == 0 ? null : _assets[_picker.SelectedIndex - 1]);
                }
            };
            _view.Clicked += (s, e) => MessagingCenter.Send(AssetInspections.Messages.Sender, AssetInspections.Messages.OpenAssetDetails, Behaviour.SelectedAssetTokenId);
            return new StackLayout { Children = { _picker, _view } };
        }

        protected override void Fill()
        {
            var loading = Behaviour.LoadingTaskRunning;
            if (Behaviour.LoadingTask != null && Behaviour.LoadingTask != _awaited)
            {
                _awaited = Behaviour.LoadingTask;
                _awaited.ContinueWith(t => RefreshLater());
            }
            // the list is read once loaded (the loading task holds its lock while it calls the server)
            var assets = loading ? new List<IWorkflowObject>() : Behaviour.RelatedAssets?.ToList() ?? new List<IWorkflowObject>();
            // Rebuilt when empty, or when the token ids differ in order or content.
            if (_picker.Items.Count == 0 || !assets.Select(a => a.GetTokenId()).SequenceEqual(_assets.Select(a => a.GetTokenId())))
            {
                _assets = assets;
                _picker.Items.Clear();
                _picker.Items.Add("(none)");
                assets.ForEach(a => _picker.Items.Add(a.GetToken()?.DisplayName ?? a.GetPrefix() + a.GetRef()));
            }
            // A selected asset not in the list gives FindIndex -1, so +1 shows "(none)".
            _picker.SelectedIndex = Behaviour.SelectedAsset == null ? 0 : _assets.FindIndex(a => a.GetTokenId() == Behaviour.SelectedAssetTokenId) + 1;
            _picker.Title = TitleText + (loading ? " (loading...)" : "");
            _picker.IsEnabled = Behaviour.IsEditable && !loading;
            _view.IsVisible = Behaviour.AllowViewAsset && Behaviour.SelectedAsset != null;
        }
    }
}
