/*
 * Holds the selected cost centre code id, where 0 means none. The id is resolved to a display name
 * through the cached code list.
 */
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class CostCentreCodeViewElementBehaviour : ViewElementBehaviour
    {
        public int SelectedCostCentreCode { get; set; }

        public override bool ShouldShow()
        {
            return true;
        }

        /// <summary>
        /// Gives "[None]" for 0, the cached name when the id is found, and "[Unknown]" when the id
        /// is missing from the cache.
        /// </summary>
        public string GetSelectedCodeName()
        {
            if (SelectedCostCentreCode == 0)
            {
                return "[None]";
            }

            foreach (Database.DbClasses.CostCentreCode c in Services.CostCentreCodes)
            {
                if (c.Id == SelectedCostCentreCode)
                {
                    return c.Name;
                }
            }
            return "[Unknown]";
        }

        /// <summary>
        /// The index refers to the order of Services.CostCentreCodes, so a picker must list the
        /// codes in that same order. An out-of-range index throws.
        /// </summary>
        public void SetSelectionFromIndex(int index)
        {
            SelectedCostCentreCode = Services.CostCentreCodes[index].Id;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutInt("SelectedCCC", SelectedCostCentreCode);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            SelectedCostCentreCode = loader.GetInt("SelectedCCC");
        }

        public override void Reset()
        {
            base.Reset();
            SelectedCostCentreCode = 0;
        }
    }
}
