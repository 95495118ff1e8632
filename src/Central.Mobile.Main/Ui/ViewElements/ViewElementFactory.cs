/*
 * Turns a configured view into something on screen in two steps: CreateBehaviour picks a behaviour
 * from an element view id, and CreateElement picks the Xamarin.Forms element from that behaviour's
 * runtime type. Several ids share one behaviour class and are told apart by constructor arguments,
 * and several behaviours share one element. An id with no case gives null from the first method
 * and a behaviour with no case gives null from the second, so callers must handle null from both.
 */
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions;
using Xamarin.Forms;
using ChecklistCheckboxViewElementBehaviour = Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions.CheckboxViewElementBehaviour;
using CheckboxViewElementBehaviour = Central.Mobile.Main.Ui.ViewElementBehaviours.CheckboxViewElementBehaviour;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // Maps custom_view.element_view_id to its behaviour, and a behaviour to the view element that shows it.
    public static class ViewElementFactory
    {
        /// <summary>
        /// Every call returns a new behaviour, so each element gets its own state.
        /// </summary>
        public static ViewElementBehaviour CreateBehaviour(int elementViewId)
        {
            switch (elementViewId)
            {
                // The plain, rotated and headline views share one behaviour; SimpleTextViewElement
                // checks for the headline id itself to enlarge the text and show the token
                // reference.
                case ViewDescriptor.ID_SIMPLETEXTVIEW:
                case ViewDescriptor.ID_ROTATEDTEXTVIEW:
                case ViewDescriptor.ID_HEADLINETEXTVIEW: return new SimpleTextViewElementBehaviour();
                // The title-and-text, large multi-line and HTML views share one behaviour;
                // SimpleTextViewElement checks for the HTML id to strip tags and decode entities.
                case ViewDescriptor.ID_TITLEANDTEXTVIEW:
                case ViewDescriptor.ID_LARGEMULTILINETEXTVIEW:
                case ViewDescriptor.ID_TITLE_AND_HTML_VIEW: return new TitleAndTextViewElementBehaviour();
                case ViewDescriptor.ID_LINKTEXTVIEW: return new LinkViewElementBehaviour();
                case ViewDescriptor.ID_EMAILVIEW: return new EmailViewElementBehaviour();
                case ViewDescriptor.ID_PHONEVIEW: return new PhoneViewElementBehaviour();
                case ViewDescriptor.ID_STATEVIEW: return new StateViewElementBehaviour();
                case ViewDescriptor.ID_MAPVIEW: return new LocationViewElementBehaviour();
                // The two text ids differ only in input type; TextInputViewElement asks
                // IsMultiline to choose between an Editor and an Entry.
                case ViewDescriptor.ID_TEXT_INPUT: return new TextInputViewElementBehaviour(TextInputViewElementBehaviour.InputType.MultiLine);
                case ViewDescriptor.ID_TEXT_INPUT_SINGLE_LINE: return new TextInputViewElementBehaviour(TextInputViewElementBehaviour.InputType.SingleLine);
                case ViewDescriptor.ID_ACCEPT_BUTTON: return new AcceptButtonViewElementBehaviour();
                // Six date and time ids map to one behaviour, given a picker style (DateTime, Date
                // or Time) and whether a value is required.
                case ViewDescriptor.ID_DATETIMEPICKER: return new DateTimePickerViewElementBehaviour(PickerStyle.DateTime, Optional.Required);
                case ViewDescriptor.ID_DATE_PICKER: return new DateTimePickerViewElementBehaviour(PickerStyle.Date, Optional.Required);
                case ViewDescriptor.ID_TIME_PICKER: return new DateTimePickerViewElementBehaviour(PickerStyle.Time, Optional.Required);
                case ViewDescriptor.ID_DATETIMEPICKER_OPTIONAL: return new DateTimePickerViewElementBehaviour(PickerStyle.DateTime, Optional.Optional);
                case ViewDescriptor.ID_DATE_PICKER_OPTIONAL: return new DateTimePickerViewElementBehaviour(PickerStyle.Date, Optional.Optional);
                case ViewDescriptor.ID_TIME_PICKER_OPTIONAL: return new DateTimePickerViewElementBehaviour(PickerStyle.Time, Optional.Optional);
                case ViewDescriptor.ID_DURATIONPICKER: return new DurationPickerViewElementBehaviour();
                case ViewDescriptor.ID_STATUSPICKER: return new StatusViewElementBehaviour();
                case ViewDescriptor.ID_DROPDOWNLIST: return new DropdownViewElementBehaviour();
                case ViewDescriptor.ID_CUSTOMVIEWINITIALISER: return new CustomViewInitialiserViewElementBehaviour();
                // Both signature ids create the ImageSource-typed behaviour that CreateElement
                // matches. TermsOfContract lets the element show the terms first, while Custom
                // never does.
                case ViewDescriptor.ID_SIGNATURE: return new SignatureViewElementBehaviour<ImageSource>(SignatureViewElementBehaviour.SignatureDetails.TermsOfContract, true);
                case ViewDescriptor.ID_SIGNATURE_NO_TOC: return new SignatureViewElementBehaviour<ImageSource>(SignatureViewElementBehaviour.SignatureDetails.Custom, true);
                // ID_LIST allows several selections. ID_CL_OPTION allows one, which
                // ListViewElement shows as a picker.
                case ViewDescriptor.ID_LIST: return new ListViewElementBehaviour(ListViewElementBehaviour.SelectionTypeEnum.Multiple);
                case ViewDescriptor.ID_CL_OPTION: return new ListViewElementBehaviour(ListViewElementBehaviour.SelectionTypeEnum.Single);
                // Integer gives the entry a "0" placeholder, and FloatingPoint gives "0.00".
                case ViewDescriptor.ID_NUMBER_INT: return new NumberInputViewElementBehaviour(NumberType.Integer);
                case ViewDescriptor.ID_NUMBER_FLOAT: return new NumberInputViewElementBehaviour(NumberType.FloatingPoint);
                // The survey-question checkbox is the type ListViewElement treats as a check; the
                // plain CheckboxViewElementBehaviour from ID_CHECKBOX goes to CheckboxViewElement.
                case ViewDescriptor.ID_CL_CHECKBOX: return new ChecklistCheckboxViewElementBehaviour();
                case ViewDescriptor.ID_CATEGORY_PICKER: return new CategoryPickerViewElementBehaviour();
                // The contact and company pickers share one behaviour, given the name of the
                // workflow to pick objects from.
                case ViewDescriptor.ID_CONTACT_PICKER: return new WorkflowObjectPickerViewElementBehaviour("ContactManagement");
                case ViewDescriptor.ID_COMPANY_PICKER: return new WorkflowObjectPickerViewElementBehaviour("CompanyManagement");
                case ViewDescriptor.ID_BILLING_CATEGORY: return new BillingCategoryViewElementBehaviour();
                case ViewDescriptor.ID_COST_CENTRE_CODE: return new CostCentreCodeViewElementBehaviour();
                case ViewDescriptor.ID_TIME_TRACK_INFO: return new TimeTrackInfoViewElementBehaviour();
                case ViewDescriptor.ID_ADD_TIME_BILLING_BUTTON: return new AddTimeBillingButtonViewElementBehaviour();
                case ViewDescriptor.ID_BILLING_LIST: return new BillingListViewElementBehaviour();
                case ViewDescriptor.ID_GROUP_SEPARATOR: return new GroupSeparatorViewElementBehaviour();
                case ViewDescriptor.ID_OPTION: return new OptionViewElementBehaviour();
                case ViewDescriptor.ID_CHECKBOX: return new CheckboxViewElementBehaviour();
                case ViewDescriptor.ID_GROUP_USER: return new GroupUserViewElementBehaviour();
                case ViewDescriptor.ID_INVENTORY_PICKER: return new InventoryItemPickerViewElementBehaviour();
                case ViewDescriptor.ID_INVENTORY_ID: return new InventoryItemIdViewElementBehaviour();
                case ViewDescriptor.ID_INVENTORY_LOCATION: return new InventoryLocationViewElementBehaviour();
                case ViewDescriptor.ID_RAISED_BY: return new RaisedByViewElementBehaviour();
                case ViewDescriptor.ID_IMAGE: return new ImageViewElementBehaviour();
                // Sub-tasks and related assets both map to TokenListViewElement, which reads
                // either id list.
                case ViewDescriptor.ID_SUB_TASKS: return new SubTasksViewElementBehaviour();
                case ViewDescriptor.ID_RELATED_ASSETS: return new RelatedAssetsViewElementBehaviour();
                case ViewDescriptor.ID_RELATED_SEARCH: return new RelatedSearchViewElementBehaviour();
                case ViewDescriptor.ID_FORM_REPORT: return new FormReportViewElementBehaviour();
                case ViewDescriptor.ID_CHECKLIST_SECTION_BUTTON: return new ChecklistSectionButtonViewElementBehaviour();
                // ListViewElement gives this behaviour a box beside the title and a note entry
                // below.
                case ViewDescriptor.ID_CL_CHECKBOX_NOTE: return new CheckboxNoteViewElementBehaviour();
                case ViewDescriptor.ID_INSPECTION_HISTORY: return new AssetInspectionHistoryViewElementBehaviour();
                case ViewDescriptor.ID_ATTACHMENT_CONTROLS: return new AttachmentControlsViewElementBehaviour();
                // An unknown id gives null.
                default: return null;
            }
        }

        // The element for a behaviour; null while a behaviour has no element (it is then not shown).
        public static IFormsViewElement CreateElement(ViewElementBehaviour behaviour)
        {
            // Cases are tested top to bottom against the runtime type, and the first match wins. A
            // behaviour deriving from another needs its own case above its base's case, or it gets
            // the base's element.
            switch (behaviour)
            {
                case NumberInputViewElementBehaviour _: return new NumberInputViewElement();
                case TextInputViewElementBehaviour _: return new TextInputViewElement();
                case DateTimePickerViewElementBehaviour _: return new DateTimePickerViewElement();
                case DurationPickerViewElementBehaviour _: return new DurationPickerViewElement();
                case StatusViewElementBehaviour _: return new StatusViewElement();
                case DropdownViewElementBehaviour _: return new DropdownViewElement();
                case CategoryPickerViewElementBehaviour _: return new CategoryPickerViewElement();
                case WorkflowObjectPickerViewElementBehaviour _: return new WorkflowObjectPickerViewElement();
                case CheckboxViewElementBehaviour _: return new CheckboxViewElement();
                case OptionViewElementBehaviour _: return new OptionViewElement();
                case GroupUserViewElementBehaviour _: return new GroupUserViewElement();
                case AcceptButtonViewElementBehaviour _: return new AcceptButtonViewElement();
                // SimpleTextViewElement also handles the title-and-text, state and link behaviours
                // that it tests for in RefreshViews and OnClick.
                case SimpleTextViewElementBehaviour _: return new SimpleTextViewElement();
                case RaisedByViewElementBehaviour _: return new RaisedByViewElement();
                // Both id-list behaviours share TokenListViewElement.
                case SubTasksViewElementBehaviour _:
                case RelatedAssetsViewElementBehaviour _: return new TokenListViewElement();
                case RelatedSearchViewElementBehaviour _: return new RelatedSearchViewElement();
                case ImageViewElementBehaviour _: return new ImageViewElement();
                case FormReportViewElementBehaviour _: return new FormReportViewElement();
                case GroupSeparatorViewElementBehaviour _: return new GroupSeparatorViewElement();
                case CustomViewInitialiserViewElementBehaviour _: return new CustomViewInitialiserViewElement();
                case BillingListViewElementBehaviour _: return new BillingListViewElement();
                case BillingCategoryViewElementBehaviour _: return new BillingCategoryViewElement();
                case CostCentreCodeViewElementBehaviour _: return new CostCentreCodeViewElement();
                case TimeTrackInfoViewElementBehaviour _: return new TimeTrackInfoViewElement();
                case AddTimeBillingButtonViewElementBehaviour _: return new AddTimeBillingButtonViewElement();
                case InventoryItemPickerViewElementBehaviour _: return new InventoryItemPickerViewElement();
                case InventoryItemIdViewElementBehaviour _: return new InventoryItemIdViewElement();
                case InventoryLocationViewElementBehaviour _: return new InventoryLocationViewElement();
                // Matches only the ImageSource-typed signature behaviour, which is the only kind
                // CreateBehaviour creates.
                case SignatureViewElementBehaviour<ImageSource> _: return new SignatureViewElement();
                case AttachmentControlsViewElementBehaviour _: return new AttachmentControlsViewElement();
                // The list and checklist-option behaviours end here, after every more specific
                // case above.
                case ListViewElementBehaviour _: return new ListViewElement();
                case ChecklistSectionButtonViewElementBehaviour _: return new ChecklistSectionButtonViewElement();
                case AssetInspectionHistoryViewElementBehaviour _: return new AssetInspectionHistoryViewElement();
                default: return null;
            }
        }
    }
}
