/*
 * Builds the descriptors for one checklist section: an optional section image, one descriptor per
 * question whose response type has a view, and a navigation button to the neighbouring sections.
 * When CloneId is set, the questions come from the clone target, while subcontexts and navigation
 * still use the section itself. Data-contract attributes let the source be serialised together
 * with the section it holds.
 */
namespace Central.Mobile.Main
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using Central.Mobile.Main.Ui.Checklists;

    [DataContract(IsReference = true)]
    public class ViewDescriptorChecklistQuestionSource : ViewDescriptorSource
    {
        [DataMember]
        private SurveySection _section;

        /// <summary>
        /// When false, the previous-section id in the button binding becomes -2.
        /// </summary>
        [DataMember]
        private bool _showPrevButton;

        public ViewDescriptorChecklistQuestionSource(SurveySection section, bool showPrevButton = true)
        {
            _section = section;
            _showPrevButton = showPrevButton;
        }

        public static readonly string TYPE_NAME = "checklist_question";

        public string SectionName
        {
            get
            {
                return _section.Name;
            }
        }

        /// <summary>
        /// Both values are copied into every question's subcontext; a nonzero
        /// SurveyResponseDetailId also leaves out the navigation button.
        /// </summary>
        public int AssetInspectionRef { get; set; }
        public long SurveyResponseDetailId { get; set; }

        public override List<ViewDescriptor> GetDescriptors()
        {
            var descriptors = new List<ViewDescriptor>();

            // An ImageId of zero or below means no image descriptor.
            if (_section.ImageId > 0)
            {
                descriptors.Add(CreateSectionImageViewDescriptor(_section.ImageId));
            }

            var section = _section;

            // Check for a clone - essentially, if there is a clone id then search for the clone and use that
            if (_section.CloneId != 0)
            {
                // If no section in the type has the clone id, the section's own questions are
                // used.
                foreach (var s in _section.Type.Sections)
                {
                    if (s.Id == _section.CloneId)
                    {
                        section = s;
                        break;
                    }
                }
            }

            foreach (var question in section.Questions)
            {
                // The question id becomes the descriptor Id, so only the subcontext distinguishes
                // the same question in different sections or inspections.
                var descriptor = new ViewDescriptor(question.Id, "checklist")
                {
                    Name = question.Question,
                    ElementView = GetElementViewIdFromResponseType(question.ResponseType),
                };

                // Derived questions show a read-only text view bound to the question's expression.
                if (question.ResponseType == "derived")
                {
                    descriptor.AddBinding(ViewDescriptor.BindingType.Text, new ViewDescriptor.Binding { Element = "derived_response_expression", ViewTransform = "default" });
                }

                // Response types with no mapped view (int.MinValue) produce no descriptor at all.
                if (descriptor.ElementView != int.MinValue)
                {
                    // Uses _section rather than the clone, so the questions of a cloned section
                    // get an identity separate from the questions of its source section.
                    descriptor.SubContext = new ChecklistViewDescriptorSubcontext(_section, AssetInspectionRef, SurveyResponseDetailId);
                    descriptors.Add(descriptor);
                }
            }

            if (SurveyResponseDetailId == 0)
            {
                // Neighbours are found by Number plus or minus 1; a missing neighbour stays null
                // and the button falls back to default ids and names.
                var prevSection = _section.Type.Sections.FirstOrDefault(s => s.Number == (_section.Number - 1));
                var nextSection = _section.Type.Sections.FirstOrDefault(s => s.Number == (_section.Number + 1));

                descriptors.Add(CreateSectionChangeButtonViewDescriptor(_section, prevSection, nextSection, _showPrevButton));
            }

            return descriptors;
        }

        private static ViewDescriptor CreateSectionImageViewDescriptor(int imageId)
        {
            // The image and the navigation button both use Id 1 and are told apart only by their
            // name subcontexts.
            var descriptor = new ViewDescriptor(1, "checklist")
            {
                Name = "section_image",
                ElementView = ViewDescriptor.ID_IMAGE,
                SubContext = new NameViewDescriptorSubcontext("section_image")
            };

            descriptor.AddBinding(ViewDescriptor.BindingType.HardText, new ViewDescriptor.Binding { Element = imageId.ToString(), ViewTransform = "default" });

            return descriptor;
        }

        private static ViewDescriptor CreateSectionChangeButtonViewDescriptor(SurveySection section, SurveySection prevSection, SurveySection nextSection, bool showPrev)
        {
            // The conditional operator binds looser than ??, so this is showPrev ?
            // (prevSection?.Id ?? -1) : -2, where -1 means no previous section and -2 means the
            // previous button is hidden.
            var prevSectionId = showPrev ? prevSection?.Id ?? -1 : -2;
            // Pipe-separated fields: type id, previous id, previous name, next id, next name. E.g.
            // type 4 on its first section, with next section 9 named Pumps, gives
            // "4|-1|Checklists|9|Pumps".
            var binding = $"{section.Type.Id}|{prevSectionId}|{prevSection?.Name ?? "Checklists"}|{nextSection?.Id ?? -1}|{nextSection?.Name ?? "Done"}";

            // The whole binding string is the subcontext name, so buttons for different sections
            // are distinct descriptors despite sharing Id 1.
            var descriptor = new ViewDescriptor(1, "checklist")
            {
                Name = section.Name,
                ElementView = ViewDescriptor.ID_CHECKLIST_SECTION_BUTTON,
                SubContext = new NameViewDescriptorSubcontext(binding)
            };

            descriptor.AddBinding(ViewDescriptor.BindingType.HardText, new ViewDescriptor.Binding { Element = binding, ViewTransform = string.Empty });

            return descriptor;
        }

        /// <summary>
        /// Null or unknown response types fall to default and return int.MinValue, which
        /// GetDescriptors treats as unsupported. Several types share one view, e.g. option and
        /// passorfail.
        /// </summary>
        public static int GetElementViewIdFromResponseType(string responseType)
        {
            switch (responseType)
            {
                case "option": return ViewDescriptor.ID_CL_OPTION;
                case "passorfail": return ViewDescriptor.ID_CL_OPTION;
                case "list": return ViewDescriptor.ID_LIST;
                case "text_single": return ViewDescriptor.ID_TEXT_INPUT_SINGLE_LINE;
                case "text_multi": return ViewDescriptor.ID_TEXT_INPUT;
                case "derived": return ViewDescriptor.ID_SIMPLETEXTVIEW;
                case "int": return ViewDescriptor.ID_NUMBER_INT;
                case "float": return ViewDescriptor.ID_NUMBER_FLOAT;
                case "signature": return ViewDescriptor.ID_SIGNATURE_NO_TOC;
                case "datetime": return ViewDescriptor.ID_DATETIMEPICKER_OPTIONAL;
                case "date": return ViewDescriptor.ID_DATE_PICKER_OPTIONAL;
                case "time": return ViewDescriptor.ID_TIME_PICKER_OPTIONAL;
                case "contact": return ViewDescriptor.ID_CONTACT_PICKER;
                case "company": return ViewDescriptor.ID_COMPANY_PICKER;
                case "company_contact": return ViewDescriptor.ID_CONTACT_PICKER;
                case "category": return ViewDescriptor.ID_CATEGORY_PICKER;
                case "check": return ViewDescriptor.ID_CL_CHECKBOX;
                case "separator": return ViewDescriptor.ID_GROUP_SEPARATOR;
                case "check_note": return ViewDescriptor.ID_CL_CHECKBOX_NOTE;
                default: return int.MinValue;
            }
        }
    }
}
