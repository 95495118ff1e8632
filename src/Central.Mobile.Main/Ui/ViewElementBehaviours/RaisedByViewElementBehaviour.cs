/*
 * Supplies the contact name, the company name and the number of "raised by" rows for the workflow
 * object behind this element. Both names are resolved together from the primary row through the
 * workflow engine and cached in fields. The count is cached once it is positive. Save and Load
 * carry these cached values across view recreation, so the lookups need not run again.
 */
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class RaisedByViewElementBehaviour : ViewElementBehaviour
    {
        private string _companyName;
        private string _contactName;
        private int _raisedByCount;

        public override bool HasClick()
        {
            return true;
        }

        public override bool ShouldShow()
        {
            return true;
        }

        public IWorkflowObject GetWorkflowObject()
        {
            if (GetDataSource() is IWorkflowObject workflowObject)
            {
                return workflowObject;
            }

            return null;
        }

        /// <summary>
        /// Uses the first row whose is_primary is true and ignores the rest. With no rows or no
        /// primary row, both names stay null, so the getters repeat this scan on every call.
        /// </summary>
        private void SetNamesFromTaskPrimaryRaisedBy(IWorkflowObject task)
        {
            var data = task.GetCachedContentData();
            if (!data.TableHasRows("task_raised_by")) return;
            foreach (var row in data["task_raised_by"].Rows)
            {
                var isPrimary = (bool) row["is_primary"];
                if (isPrimary == false) continue;
                SetNames(row);
                return;
            }
        }

        /// <summary>
        /// Looks up the person and the company by ref in their workflows. A lookup that returns
        /// errors stores an empty string, which is non-null and so is cached like a real name.
        /// </summary>
        private void SetNames(DataRowMobile row)
        {
            var contactObject = Services.WorkflowEngine.GetTokenByRefWorkflow(
                (int) row["person_ref"],
                "ContactManagement");
            _contactName = contactObject.HasErrors()
                ? string.Empty
                : contactObject.GetValue().DisplayName;

            var companyObject =
                Services.WorkflowEngine.GetTokenByRefWorkflow((int) row["company_ref"],
                    "CompanyManagement");
            _companyName = companyObject.HasErrors()
                ? string.Empty
                : companyObject.GetValue().DisplayName;
        }

        /// <summary>
        /// Fills both name fields on the first call. GetCompanyName shares the same fill, so
        /// whichever getter runs first also primes the other.
        /// </summary>
        public string GetContactName()
        {
            if (_contactName != null) return _contactName;

            var workflowObject = GetDataSource() as IWorkflowObject;
            if (workflowObject != null)
            {
                SetNamesFromTaskPrimaryRaisedBy(workflowObject);
            }

            return _contactName ?? string.Empty;
        }

        public string GetCompanyName()
        {
            if (_companyName != null) return _companyName;

            var workflowObject = GetDataSource() as IWorkflowObject;
            if (workflowObject != null)
            {
                SetNamesFromTaskPrimaryRaisedBy(workflowObject);
            }

            return _companyName ?? string.Empty;
        }

        /// <summary>
        /// Zero is treated as "not yet counted", so a task with no raised-by rows is re-read from
        /// the cached content data on every call. Three rows give 3, and later calls return the
        /// field directly.
        /// </summary>
        public int GetRaisedByCount()
        {
            if (_raisedByCount > 0) return _raisedByCount;
            var workflowObject = GetDataSource() as IWorkflowObject;
            if (workflowObject != null)
            {
                var dataSet = workflowObject.GetCachedContentData();
                if (dataSet.TableHasRows("task_raised_by"))
                {
                    _raisedByCount = dataSet["task_raised_by"].Rows.Count;
                }
            }

            return _raisedByCount;
        }

        public string GetTitle()
        {
            return GetDataDescriptor().Name;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            // Null names are not written, so after Load they stay null and are resolved again on
            // demand rather than restored as empty strings.
            if (_companyName != null)
            {
                saver.PutString("CompanyName", _companyName);
            }

            if (_contactName != null)
            {
                saver.PutString("ContactName", _contactName);
            }

            saver.PutInt("RaisedByCount", _raisedByCount);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            if (loader.ContainsKey("CompanyName"))
            {
                _companyName = loader.GetString("CompanyName");
            }

            if (loader.ContainsKey("ContactName"))
            {
                _contactName = loader.GetString("ContactName");
            }

            _raisedByCount = loader.GetInt("RaisedByCount");
        }
    }
}
