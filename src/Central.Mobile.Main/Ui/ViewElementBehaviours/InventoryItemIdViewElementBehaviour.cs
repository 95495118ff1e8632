/*
 * Lets the user pick which kind of inventory identifier to search by and enter its value.
 * IdTypeNames supplies a label for each IdType, matched by position, and the selection is stored
 * as the enum's integer value.
 */
using System.Text;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class InventoryItemIdViewElementBehaviour : ViewElementBehaviour
    {
        public enum IdType
        {
            ExternalRef, ItemId, PartNo, Barcode, Code, SerialNo, SystemSerialNo, Model
        }

        /// <summary>
        /// Must stay in the same order as IdType, because SelectedIdTypeName indexes this array by
        /// the enum value.
        /// </summary>
        public string[] IdTypeNames { get; set; } = { "External Ref", "Item Id", "Part No.", "Barcode", "Code", "Serial No.", "System Serial No.", "Model" };
        public IdType SelectedIdType { get; set; }
        public string IdValue { get; set; } = string.Empty;

        public override bool ShouldShow()
        {
            return true;
        }

        public void SetSelectedIdType(int index)
        {
            // The cast is unchecked. Valid indexes are 0 to 7, matching the entries in
            // IdTypeNames.
            SelectedIdType = (IdType)index;
        }

        public string SelectedIdTypeName()
        {
            return IdTypeNames[(int)SelectedIdType];
        }

        #region Lifecycle
        public override void Save(ISaver saver)
        {
            base.Save(saver);
            // The key is the enum's type name, "IdType".
            saver.PutInt(nameof(IdType), (int)SelectedIdType);
            saver.PutString(nameof(IdValue), IdValue);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            SelectedIdType = (IdType)loader.GetInt(nameof(IdType));
            IdValue = loader.GetString(nameof(IdValue));
        }

        public override void Reset()
        {
            base.Reset();
            SelectedIdType = IdType.ExternalRef;
            IdValue = string.Empty;
        }
        #endregion
    }
}
