/*
 * Describes one workflow place from GetPlaces: display name, id, owner role, token count,
 * visibility and string properties.
 */
using System.Collections.Generic;

namespace Central.Mobile.Main.Webservices.WorkflowEngine
{
    public class PlaceMobile
    {
        public string DisplayName { get; set; }
		public bool Hidden { get; set; }
		public string Id { get; set; }
		public string OwnerRole { get; set; }
		public int TokenCount { get; set; }
        public Dictionary<string, string> Properties { get; set; }
    }
}
