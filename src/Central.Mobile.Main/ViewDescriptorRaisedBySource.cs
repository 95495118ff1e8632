/*
 * Builds the list of view descriptors that show who raised a task, from the "task_raised_by" table
 * in the task's cached content data. For each row, AddRaisedByViewDescriptors appends a
 * sub-heading, a contact line, a company line and, when an address can be found, an address line.
 * AddLinkBindings attaches the text, reference and workflow bindings that link a line to its
 * token. GetRaisedByLocationAddress looks up the address through the CRM data service.
 * GetDescriptors then numbers the combined list so each descriptor gets its own Id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main
{
    /// <summary>
    /// IsReference keeps object identity during serialization, so an object reached twice in the
    /// graph is written once and restored as one instance.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ViewDescriptorRaisedBySource : ViewDescriptorSource
    {
        /// <summary>
        /// Serialized with the source so the descriptors can be rebuilt after the source is
        /// restored.
        /// </summary>
        [DataMember] private IWorkflowObject _task;
        /// <summary>
        /// Type name given to every descriptor this source creates.
        /// </summary>
        public static readonly string TYPE_NAME = "raised_by";

        public ViewDescriptorRaisedBySource(IWorkflowObject task) 
        {
            _task = task;
        }

        public override List<ViewDescriptor> GetDescriptors()
        {
            List<ViewDescriptor> viewDescriptors = new List<ViewDescriptor>();

            // Rows are handled in table order; a task with no task_raised_by rows gives an empty
            // list.
            IDataSetMobile ds = _task.GetCachedContentData();
            if (ds.TableHasRows("task_raised_by"))
            {
                foreach (DataRowMobile row in ds["task_raised_by"].Rows)
                {
                    AddRaisedByViewDescriptors(row, viewDescriptors);
                }
            }

            // Descriptors are created with Id 0 and numbered 1..n only after every row is done, so
            // Ids run on across rows. Example: two rows giving 4 and 3 descriptors get Ids 1–4 and
            // 5–7.
            for (int i = 0; i < viewDescriptors.Count; i++)
            {
                viewDescriptors[i].Id = i + 1;
            }

            return viewDescriptors;
        }

        /// <summary>
        /// Returns the token's display name so the caller can reuse it. When the token lookup
        /// reports an error the name is empty, and the HardText binding then carries the empty
        /// string.
        /// </summary>
        private string AddLinkBindings(ViewDescriptor descriptor, int @ref, string workflow)
        {
            ReturnValue<TokenMobile> retVal = Services.WorkflowEngine.GetTokenByRefWorkflow(@ref, workflow);
            string rel = retVal.HasErrors() ? string.Empty : retVal.GetValue().DisplayName;
            descriptor.AddBinding(
                ViewDescriptor.BindingType.HardText,
                new ViewDescriptor.Binding {Element = rel, ViewTransform = "default"});

            // The reference and workflow bindings together identify the linked token, whether or
            // not the name lookup succeeded.
            descriptor.AddBinding(
                ViewDescriptor.BindingType.HardRef,
                new ViewDescriptor.Binding {Element = @ref.ToString(), ViewTransform = "default"});

            descriptor.AddBinding(
                ViewDescriptor.BindingType.Workflow,
                new ViewDescriptor.Binding { Element = workflow, ViewTransform = "default" });


            return rel;
        }

        /// <summary>
        /// Returns the full address for the row's location. It returns an empty string when the
        /// lookup fails or finds nothing, which tells the caller to leave out the address line.
        /// </summary>
        private string GetRaisedByLocationAddress(DataRowMobile row)
        {
            int coRef = (int)row["company_ref"];
            int perRef = (int)row["person_ref"];
            int locRef = (int)row["location_ref"];

            // A location_type of "location", in any letter case, is looked up as a company
            // location by company and location refs. Any other value is read as a person's address
            // by person and location refs.
            if (row["location_type"].ToString().Equals("location", StringComparison.OrdinalIgnoreCase))
            {
                ReturnValue<string> retVal = Services.CrmDataAccess.GetLocationFullAddress(coRef, locRef);
                if (!retVal.HasErrors())
                {
                    return retVal.GetValue();
                }
            }
            else
            {
                ReturnValue<IDataSetMobile> retVal = Services.CrmDataAccess.GetPersonAddress(perRef, locRef);
                if (!retVal.HasErrors())
                {
                    IDataSetMobile ds = retVal.GetValue();
                    if (ds != null && ds.TableHasRows("PersonAddress"))
                    {
                        // Only the first PersonAddress row is used.
                        return ds["PersonAddress"].Rows[0]["full_address"].ToString();
                    }
                }
            }

            return string.Empty;
        }

        private void AddRaisedByViewDescriptors(DataRowMobile row, List<ViewDescriptor> viewDescriptors)
        {
            // The heading is added before its final name is known. Because the list holds this
            // same object, renaming it below still changes what is shown.
            ViewDescriptor heading = new ViewDescriptor(0, TYPE_NAME)
                                     {
                                         ElementView = (int)ViewDescriptor.ElementViewType.subHead,
                                         Name = "Raised By",
                                         SubContext = new NameViewDescriptorSubcontext("title")
                                     };
            viewDescriptors.Add(heading);

            ViewDescriptor contact = new ViewDescriptor(0, TYPE_NAME)
                                     {
                                         ElementView = (int)ViewDescriptor.ElementViewType.normalText,
                                         Name = "Contact",
                                         SubContext = new NameViewDescriptorSubcontext("contact")
                                     };
            string rel = AddLinkBindings(contact, (int) row["person_ref"], "ContactManagement");
            viewDescriptors.Add(contact);
            // Example: a contact token named "Site Lead" on a primary row yields the heading "Site
            // Lead (Primary)". If the lookup fails, the heading becomes "Raised By (Primary)".
            if (!string.IsNullOrEmpty(rel))
            {
                heading.Name = rel;
            }
            if ((bool)row["is_primary"])
            {
                heading.Name += " (Primary)";
            }

            ViewDescriptor company = new ViewDescriptor(0, TYPE_NAME)
                                     {
                                         ElementView = (int)ViewDescriptor.ElementViewType.normalText,
                                         Name = "Company",
                                         SubContext = new NameViewDescriptorSubcontext("company")
                                     };
            // The company's display name is discarded; only its bindings matter.
            AddLinkBindings(company, (int)row["company_ref"], "CompanyManagement");
            viewDescriptors.Add(company);

            string address = GetRaisedByLocationAddress(row);
            if (!string.IsNullOrEmpty(address))
            {
                // Shown in the small style with a plain text binding; unlike the contact and
                // company lines it carries no link bindings.
                ViewDescriptor location = new ViewDescriptor(0, TYPE_NAME)
                                          {
                                              ElementView = (int) ViewDescriptor.ElementViewType.small,
                                              Name = "Address",
                                              SubContext = new NameViewDescriptorSubcontext("address")
                                          };
                location.AddBinding(ViewDescriptor.BindingType.HardText, new ViewDescriptor.Binding
                                                                         {
                                                                             Element = address,
                                                                             ViewTransform = "default"
                                                                         });

                viewDescriptors.Add(location);
            }
        }
    }
}
