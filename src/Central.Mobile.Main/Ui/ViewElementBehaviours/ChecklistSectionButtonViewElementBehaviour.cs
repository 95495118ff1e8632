/*
 * Navigation button between checklist sections. It is configured from a pipe-separated HardText
 * binding and falls back to the default ids of -1 and the default names when that binding is
 * malformed.
 */
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class ChecklistSectionButtonViewElementBehaviour : ViewElementBehaviour
    {
        public int PrevSectionId { get; set; } = -1;

        public int NextSectionId { get; set; } = -1;

        public string PrevSectionName { get; set; } = "Checklists";

        public string NextSectionName { get; set; } = "Done";

        public int SurveyTypeId { get; set; }

        protected override void PreInitialise()
        {
            string[] binding = Descriptor.GetBinding(ViewDescriptor.BindingType.HardText).Element.Split('|');
            // Expects five fields, e.g. "12|3|Intro|5|Safety" gives type 12, previous 3 "Intro",
            // next 5 "Safety". Every numeric field is checked before any property is assigned, so
            // one bad field leaves all the defaults in place.
            if (binding.Length != 5) //SurveyTypeId|PrevSectionId|PrevSectionName|NextSectionId|NextSectionName
            {
                return;
            }

            int typeId;
            if (!int.TryParse(binding[0], out typeId))
            {
                return;
            }

            int prevSectionId;
            if (!int.TryParse(binding[1], out prevSectionId))
            {
                return;
            }

            int nextSectionId;
            if (!int.TryParse(binding[3], out nextSectionId))
            {
                return;
            }

            SurveyTypeId = typeId;
            PrevSectionId = prevSectionId;
            PrevSectionName = binding[2];
            NextSectionId = nextSectionId;
            NextSectionName = binding[4];
        }

        public override bool ShouldShow()
        {
            return true;
        }
    }
}
