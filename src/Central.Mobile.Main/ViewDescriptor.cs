/*
 * Describes one element on a screen: which view renders it (ElementView, one of the ID_
 * constants), the data it binds to for each binding kind, and the context it belongs to. Identity
 * is the pair of Id and SubContext, which is used for equality and hashing. A descriptor built
 * without an id carries int.MinValue as a marker and equals only itself. The checklist and
 * subcontext sources build these lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Central.Mobile.Main
{
    public class ViewDescriptor
    {
        /// <summary>
        /// Values stored in ElementView; they also arrive as ElementViewId from custom view
        /// database rows, so the numbers act as shared keys.
        /// </summary>
        public const int ID_SIMPLETEXTVIEW = 1;
        public const int ID_TITLEANDTEXTVIEW = 2;
        public const int ID_LARGEMULTILINETEXTVIEW = 3;
        public const int ID_LINKTEXTVIEW = 4;
        public const int ID_ROTATEDTEXTVIEW = 5;
        public const int ID_HEADLINETEXTVIEW = 6;
        public const int ID_EMAILVIEW = 7;
        public const int ID_PHONEVIEW = 8;
        public const int ID_STATEVIEW = 9;
        public const int ID_MAPVIEW = 10;
        public const int ID_TEXT_INPUT = 11;
        public const int ID_ACCEPT_BUTTON = 12;
        public const int ID_LASTTRANSITION_VIEW = 13;
        public const int ID_DATETIMEPICKER = 14;
        public const int ID_DURATIONPICKER = 15;
        public const int ID_STATUSPICKER = 16;
        public const int ID_DROPDOWNLIST = 17;
        public const int ID_CUSTOMVIEWINITIALISER = 18;
        public const int ID_SIGNATURE = 19;
        public const int ID_LIST = 20;
        public const int ID_CL_OPTION = 21;
        public const int ID_NUMBER_INT = 22;
        public const int ID_NUMBER_FLOAT = 23;
        public const int ID_CL_CHECKBOX = 24;
        public const int ID_TEXT_INPUT_SINGLE_LINE = 25;
        public const int ID_CATEGORY_PICKER = 26;
        public const int ID_CONTACT_PICKER = 27;
        public const int ID_COMPANY_PICKER = 28;
        public const int ID_DATE_PICKER = 29;
        public const int ID_TIME_PICKER = 30;
        public const int ID_SIGNATURE_NO_TOC = 31;
        public const int ID_DATETIMEPICKER_OPTIONAL = 32;
        public const int ID_DATE_PICKER_OPTIONAL = 33;
        public const int ID_TIME_PICKER_OPTIONAL = 34;
        public const int ID_BILLING_CATEGORY = 35;
        public const int ID_COST_CENTRE_CODE = 36;
        public const int ID_TIME_TRACK_INFO = 37;
        public const int ID_ADD_TIME_BILLING_BUTTON = 38;
        public const int ID_BILLING_LIST = 39;
        public const int ID_GROUP_SEPARATOR = 40;
        public const int ID_OPTION = 41;
        public const int ID_CHECKBOX = 42;
        public const int ID_GROUP_USER = 43;
        public const int ID_INVENTORY_PICKER = 44;
        public const int ID_INVENTORY_ID = 45;
        public const int ID_INVENTORY_LOCATION = 46;
        public const int ID_RAISED_BY = 47;
        public const int ID_IMAGE = 48;
        public const int ID_SUB_TASKS = 49;
        public const int ID_RELATED_ASSETS = 50;
        public const int ID_TITLE_AND_HTML_VIEW = 51;
        public const int ID_RELATED_SEARCH = 52;
        public const int ID_FORM_REPORT = 53;
        public const int ID_CHECKLIST_SECTION_BUTTON = 54;
        public const int ID_CL_CHECKBOX_NOTE = 55;
        public const int ID_INSPECTION_HISTORY = 56;
        public const int ID_ATTACHMENT_CONTROLS = 57;

        /// <summary>
        /// Alias that names the list view id by its role.
        /// </summary>
        public static class ViewType
        {
            public const int View_Selectable_List = ID_LIST;
        }

        /// <summary>
        /// Members reuse the view ids, so a cast to int gives a valid ElementView value.
        /// </summary>
        public enum ElementViewType
        {
            normalText = ID_LINKTEXTVIEW,
            subHead = ID_HEADLINETEXTVIEW,
            small = ID_SIMPLETEXTVIEW
        }

        /// <summary>
        /// Kinds of binding; a descriptor holds at most one binding of each kind.
        /// ViewDescriptorSubcontextSource maps database type names onto these.
        /// </summary>
        public enum BindingType
        {
            Text,
            Ref,
            Workflow,
            Primary,
            ComparisonColumn,
            ComparisonValue,
            CustomViewName,
            CategoryTypeId,
            CategoryMode,
            HardRef,
            HardText,
            RelatedSearchId,
            RelatedSearchSortColumn,
            RelatedSearchSortOrder,
            FormReportId,
        }

        public ViewDescriptor(int id, string context)
        {
            // int.MinValue is reserved as the "no id" marker used by the other constructor and by
            // Equals, so it cannot be passed explicitly.
            if (id == int.MinValue)
            {
                throw new Exception("Id cannot be explicitly set to int.MinValue: " + int.MinValue);
            }

            Bindings = new Dictionary<BindingType, Binding>();
            Id = id;
            Context = context;
        }

        public ViewDescriptor(string context)
        {
            Bindings = new Dictionary<BindingType, Binding>();
            Id = int.MinValue;
            Context = context;
        }

        public int ElementView { get; set; }

        public ViewDescriptorSubcontext SubContext { get; set; }

        public Dictionary<BindingType, Binding> Bindings { get; set; }

        public int Id { get; set; }

        public string Name { get; set; }

        public string FormId { get; set; }

        public string Context { get; set; }

        public void AddBinding(BindingType type, Binding value)
        {
            // Dictionary.Add throws ArgumentException if this kind is already bound.
            Bindings.Add(type, value);
        }

        public Binding GetBinding(BindingType type)
        {
            // A missing kind gives a new empty Binding with null Element and ViewTransform rather
            // than null.
            if (Bindings.Keys.Contains(type))
            {
                return Bindings[type];
            }

            return new Binding();
        }

        /// <summary>
        /// Name may be null here, which gives a null value for DescName.
        /// </summary>
        public Dictionary<string, string> GetPropsForError()
        {
            return new Dictionary<string, string>
            {
                { "DescId", Id.ToString() },
                { "DescName", Name },
                { "DescContext", Context },
            };
        }

        public override bool Equals(object obj)
        {
            // ViewDescriptor defines no == operator, so this is a reference check.
            if (this == obj)
            {
                return true;
            }

            // A descriptor without an id equals only itself, even if another descriptor also has
            // no id.
            if (Id == int.MinValue)
            {
                return false;
            }

            if (obj == null)
            {
                return false;
            }

            var o = obj as ViewDescriptor;

            // SubContext == uses the ViewDescriptorSubcontext operator: two null subcontexts
            // match, and non-null ones match when they have the same type and Compare agrees.
            if (o != null &&
                o.Id == Id && o.SubContext == SubContext)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Equal descriptors share Id and equal subcontexts, so their hashes agree; e.g. Id 7
            // with no subcontext hashes to 7.
            return Id + (SubContext?.GetHashCode() ?? 0);
        }

        public class Binding
        {
            public string Element;
            public string ViewTransform;
        }
    }
}
