/*
 * Offers a list of inventory locations and remembers the selected one by id. PreInitialise fills
 * Locations from the data access layer. Only SelectedLocationId is saved, so the list comes from
 * PreInitialise rather than from Load.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class InventoryLocationViewElementBehaviour : ViewElementBehaviour
    {
        public List<Location> Locations { get; set; } = new List<Location>();

        protected override void PreInitialise()
        {
            var result = Services.DataAccess.GetAllInventoryLocations();

            // Nothing is added when table 0 is missing or has no rows.
            if (result.TableHasRows(0))
            {
                // Rows are appended without clearing first, so each run adds to whatever the list
                // already holds.
                foreach (var row in result.Tables[0].Rows)
                {
                    Locations.Add(new Location()
                    {
                        Id = (int)row["id"],
                        Name = (string)row["name"]
                    });
                }
            }
        }
        public int SelectedLocationId { get; set; }

        #region Abstract methods
        public override bool ShouldShow()
        {
            return true;
        }
        #endregion

        #region Unique part methods
        public string SelectedLocationName()
        {
            foreach (var l in Locations)
            {
                if (l.Id == SelectedLocationId) return l.Name;
            }
            // Shown when the id matches no loaded location, including when it is 0.
            return "[No Selection]";
        }
        #endregion

        #region Lifecycle
        public override void Save(ISaver saver)
        {
            base.Save(saver);

            saver.PutInt(nameof(SelectedLocationId), SelectedLocationId);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);

            SelectedLocationId = loader.GetInt(nameof(SelectedLocationId));
        }

        public override void Reset()
        {
            base.Reset();

            SelectedLocationId = 0;
            Locations = new List<Location>();
        }
        #endregion

        public class Location
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
