/*
 * Holds a selected inventory item and location id for a picker element and keeps them across Save
 * and Load.
 */
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Model;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class InventoryItemPickerViewElementBehaviour : ViewElementBehaviour
    {

        public InventoryItem SelectedItem { get; set; }
        public int SelectedLocationId { get; set; }

        public override bool ShouldShow()
        {
            return true;
        }

        #region Lifecycle
        public override void Save(ISaver saver)
        {
            base.Save(saver);

            // A null item is not written. Load then skips the key and leaves SelectedItem as it
            // was.
            if (SelectedItem != null)
            {
                saver.PutSerializable(nameof(SelectedItem), SelectedItem);
            }

            saver.PutInt(nameof(SelectedLocationId), SelectedLocationId);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);

            if (loader.ContainsKey(nameof(SelectedItem)))
            {
                SelectedItem = loader.GetSerializable<InventoryItem>(nameof(SelectedItem));
            }

            // Read unconditionally, since Save always writes it.
            SelectedLocationId = loader.GetInt(nameof(SelectedLocationId));
        }

        public override void Reset()
        {
            base.Reset();

            SelectedItem = null;
            SelectedLocationId = 0;
        }
        #endregion
    }
}
