/*
 * Shows the element's name and the count of inspection detail ids the behaviour holds. A tap
 * builds an AssetInspectionHistory page, sets it up with the data source's token id and pushes it
 * on the page's navigation stack.
 */
using System.Threading.Tasks;
using Central.Mobile.Main.Forms;
using Central.Mobile.Main.Ui.ViewElementBehaviours;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // An asset's past inspections: how many; a tap lists them (AssetInspectionHistory).
    public class AssetInspectionHistoryViewElement : TitledViewElement<AssetInspectionHistoryViewElementBehaviour>
    {
        protected override void RefreshViews()
        {
            TitleLabel.Text = Descriptor.Name;
            TextLabel.Text = Behaviour.InspectionDetailIds.Count + " inspection(s)";
        }

        protected override async Task OnClick()
        {
            var page = new AssetInspectionHistory { Title = Descriptor.Name };
            page.Setup(((IWorkflowObject)Behaviour.GetDataSource()).GetTokenId());
            await Controller.Navigation.PushAsync(page);
        }
    }
}
