/*
 * Identifies a checklist question descriptor by the section's type, the section and the asset
 * inspection, so descriptors that share a question Id stay distinct per section and per
 * inspection.
 */
using Central.Mobile.Main.Ui.Checklists;
using System;

namespace Central.Mobile.Main
{
    public class ChecklistViewDescriptorSubcontext : ViewDescriptorSubcontext
    {
        public ChecklistViewDescriptorSubcontext(SurveySection surveySection, int assetInspectionRef = 0, long responseDetailId = 0)
        {
            SurveySection = surveySection;
            AssetInspectionRef = assetInspectionRef;
            SurveyResponseDetailId = responseDetailId;
        }

        public SurveySection SurveySection { get; }

        public int AssetInspectionRef { get; }
        public long SurveyResponseDetailId { get; }

        protected override bool Compare(ViewDescriptorSubcontext other)
        {
            return other is ChecklistViewDescriptorSubcontext o &&
                SurveySection.Type.Id == o.SurveySection.Type.Id &&
                SurveySection.Id == o.SurveySection.Id &&
                AssetInspectionRef == o.AssetInspectionRef;
        }

        protected override int GetHash()
        {
            // Packs the type id into the high 16 bits and the section id into the low 16, e.g.
            // type 3 and section 5 give 0x00030005. Neither Compare nor the hash uses
            // SurveyResponseDetailId.
            return (SurveySection.Type.Id << 16) & unchecked((int)0xFFFF0000) | SurveySection.Id & 0xFFFF;
        }
    }
}
