/*
 * Loads view descriptors for a named subcontext and workflow from the custom view tables of the
 * local database. Each matching custom view row, taken in Order, becomes a descriptor tagged with
 * a name subcontext, and its binding rows become bindings keyed by kind. Only the subcontext and
 * workflow names are data members, and GetDescriptors queries the database afresh on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Central.Mobile.Main.Database;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main
{
    [DataContract(IsReference = true)]
    public class ViewDescriptorSubcontextSource : ViewDescriptorSource
    {
        public static readonly string TYPE_NAME = "subcontext";

        [DataMember]
        private string _subcontext;

        [DataMember]
        private string _workflow;

        public ViewDescriptorSubcontextSource(string context, string workflow)
        {
            _subcontext = context;
            _workflow = workflow;
        }

        public string Subcontext
        {
            get
            {
                return _subcontext;
            }
        }

        public override List<ViewDescriptor> GetDescriptors()
        {
            // A connection is opened for each call and disposed once loading finishes.
            using (var sqliteConnection = Services.Database.GetConnection())
            {
                return LoadViewDescriptors(sqliteConnection, _subcontext, _workflow);
            }
        }

        /// <summary>
        /// Null or unknown type names fall back to Text, where they compete with any real text
        /// binding on the same view.
        /// </summary>
        private static ViewDescriptor.BindingType GetBindingType(string typeName)
        {
            switch (typeName)
            {
                case "text": return ViewDescriptor.BindingType.Text;
                case "ref": return ViewDescriptor.BindingType.Ref;
                case "workflow": return ViewDescriptor.BindingType.Workflow;
                case "primary": return ViewDescriptor.BindingType.Primary;
                case "comparison_column": return ViewDescriptor.BindingType.ComparisonColumn;
                case "comparison_value": return ViewDescriptor.BindingType.ComparisonValue;
                case "custom_view_name": return ViewDescriptor.BindingType.CustomViewName;
                case "category_type_id": return ViewDescriptor.BindingType.CategoryTypeId;
                case "category_mode": return ViewDescriptor.BindingType.CategoryMode;
                case "hard_ref": return ViewDescriptor.BindingType.HardRef;
                case "hard_text": return ViewDescriptor.BindingType.HardText;
                case "related_search_id": return ViewDescriptor.BindingType.RelatedSearchId;
                case "related_search_sort_column": return ViewDescriptor.BindingType.RelatedSearchSortColumn;
                case "related_search_sort_order": return ViewDescriptor.BindingType.RelatedSearchSortOrder;
                case "form_report_id": return ViewDescriptor.BindingType.FormReportId;
                default: return ViewDescriptor.BindingType.Text;
            }
        }

        private static List<ViewDescriptor> LoadViewDescriptors(IDbConnection sqliteConnection, string subcontext, string workflow)
        {
            var descriptors = new List<ViewDescriptor>();

            // Any failure is logged and returns the descriptors built so far instead of throwing,
            // so a bad row gives a shorter list.
            try
            {
                var contextString = subcontext.ToLower();

                // Context and workflow are both compared in lower case, so "Worklog" and "worklog"
                // select the same rows.
                var table = sqliteConnection.Table<CustomViewRow>().Where(x => x.Context.ToLower() == contextString && x.Workflow.ToLower() == workflow.ToLower()).OrderBy(x => x.Order);

                var tableCount = table.Count();

                for (var i = 0; i < tableCount; i++)
                {
                    var item = table.ElementAt(i);

                    // The subcontext keeps its original case for Context and for the subcontext
                    // name; only the query lowers it.
                    var descriptor = new ViewDescriptor(item.Id, subcontext);
                    descriptor.ElementView = item.ElementViewId;
                    descriptor.SubContext = new NameViewDescriptorSubcontext(subcontext);

                    // Binding rows share the Id of the custom view row they belong to.
                    var bindingTable = sqliteConnection.Table<CustomViewBinding>().Where(x => x.Id == item.Id);

                    var bindingTableCount = bindingTable.Count();

                    for (var j = 0; j < bindingTableCount; j++)
                    {
                        var bindingItem = bindingTable.ElementAt(j);

                        if (descriptor.Bindings == null)
                        {
                            descriptor.Bindings = new Dictionary<ViewDescriptor.BindingType, ViewDescriptor.Binding>();
                        }

                        var bindingType = GetBindingType(bindingItem.Type);

                        // Only the first binding of each kind is kept, so later duplicates,
                        // including unknown types mapped to Text, are ignored instead of making
                        // Dictionary.Add throw.
                        if (!descriptor.Bindings.ContainsKey(bindingType))
                        {
                            var binding = new ViewDescriptor.Binding();
                            binding.Element = bindingItem.BindingElement;
                            binding.ViewTransform = bindingItem.ViewTransform;

                            descriptor.Bindings.Add(bindingType, binding);
                        }
                    }

                    descriptor.Name = item.Name;
                    // Without a FormId, one is derived from the name, e.g. "Job Notes" becomes
                    // "job_notes"; a null Name with no FormId throws here, and the catch then
                    // returns the shorter list.
                    descriptor.FormId = item.FormId ?? item.Name.ToLower().Replace(' ', '_');

                    descriptors.Add(descriptor);
                }
            }
            catch (Exception e)
            {
                Services.Log.Error(nameof(ViewDescriptor), "Error on LoadViewDescriptors: " + e);
            }

            return descriptors;
        }
    }
}
