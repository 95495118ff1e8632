/*
 * Works out which billing categories may be picked and holds the chosen one. Setting Workflow or
 * WorkflowState rebuilds the allowed list. When both are set, the list comes from the time-track
 * settings rows of the matching workflow state, and each of those categories is passed to
 * EnsureCategoryVisible. Otherwise it is every non-hidden billing category, minus the ones the
 * logged-in user's contact data lists as hidden. A lone allowed category is selected
 * automatically. Save and Load carry the whole state across, including the initialised flag, and
 * Reset clears it.
 */
using System.Collections.Generic;
using static Central.Mobile.Main.Database.DbClasses;
using System.Linq;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Database;
using System;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class BillingCategoryViewElementBehaviour : ViewElementBehaviour
    {
        /// <summary>
        /// Ids the picker may offer. Each call to UpdateAllowedCategories replaces this with a new
        /// list rather than clearing the old one.
        /// </summary>
        private List<int> _allowedCategories = new List<int>();
        /// <summary>
        /// Lets the AllowedCategories getter build the list on first read only. Load restores it,
        /// so a restored element does not query again.
        /// </summary>
        private bool _allowedCategoriesInitialised = false;
        private string _workflow = string.Empty;
        private string _workflowState = string.Empty;

        /// <summary>
        /// Ids added to the allowed list only as parents of allowed categories, so they can be
        /// shown but not chosen.
        /// </summary>
        public List<int> UnselectableCategories { get; private set; } = new List<int>();

        /// <summary>
        /// Each set rebuilds the lists. Setting Workflow and then WorkflowState runs the rebuild
        /// twice: first with the state still empty, which takes the all-categories branch, then
        /// with both set, which takes the database branch.
        /// </summary>
        public string WorkflowState
        {
            get { return _workflowState; }
            set { _workflowState = value; UpdateAllowedCategories(); }
        }

        public string Workflow
        {
            get { return _workflow; }
            set { _workflow = value; UpdateAllowedCategories(); }
        }

        /// <summary>
        /// Id of the matched BillingTimeTrackStates row. It is only assigned when a row is found,
        /// so a rebuild that finds none keeps the earlier value.
        /// </summary>
        public int TimeTrackSettingsId { get; private set; }

        public Category SelectedCategory { get; set; }

        public List<int> AllowedCategories
        {
            get
            {
                if (!_allowedCategoriesInitialised)
                {
                    UpdateAllowedCategories();
                }
                return _allowedCategories;
            }
        }

        /// <summary>
        /// Reads the field, not the property, so it never triggers a rebuild. The element is hidden
        /// only when a workflow is set and nothing is allowed.
        /// </summary>
        public override bool ShouldShow()
        {
            return _allowedCategories.Count != 0 || (Workflow == string.Empty);
        }

        /// <summary>
        /// Path segments separated by three spaces are shown as a breadcrumb, e.g. "Labour
        /// Travel" becomes "Labour &gt; Travel".
        /// </summary>
        public string GetCategoryText()
        {
            if (SelectedCategory != null)
            {
                return SelectedCategory.Path.Replace("   ", " > ");
            }
            return "[Select a Category]";
        }

        private void UpdateAllowedCategories()
        {
            _allowedCategories = new List<int>();
            UnselectableCategories = new List<int>();

            // Both values are needed to look up time-track settings. If either is empty, the
            // unrestricted branch below is used.
            if (Workflow != string.Empty && WorkflowState != string.Empty)
            {
                using (IDbConnection conn = Services.Database.GetConnection())
                {
                    BillingTimeTrackStates ttState = conn
                        .Table<BillingTimeTrackStates>()
                        .Where(x => x.WorkflowId == Workflow && x.State == WorkflowState)
                        .FirstOrDefault();

                    if (ttState != null)
                    {
                        TimeTrackSettingsId = ttState.Id;
                        // Settings rows share their Id with the state row, and each one
                        // contributes one category id.
                        var rows = conn.Table<BillingTimeTrackSettings>().Where(x => x.Id == ttState.Id);
                        foreach (var row in rows)
                        {
                            _allowedCategories.Add(row.BillingCategoryId);
                            EnsureCategoryVisible(row.BillingCategoryId);
                        }
                    }
                }
            }
            else
            {
                foreach (var category in Services.BillingCategories)
                {
                    if (category.Hidden == false)
                    {
                        _allowedCategories.Add(category.Id);
                    }
                }

                //Look for people specific hidden categories
                var tableCache = Services.WorkflowObjectFactory.GetNewFromRef(Services.CentralInstance.LoggedInUser.Ref, "ContactManagement").GetCachedContentData();
                if (tableCache.TableHasRows("person_billing_category_hidden"))
                {
                    foreach (Central.Mobile.Main.Webservices.Data.DataRowMobile row in tableCache["person_billing_category_hidden"].Rows)
                    {
                        // List.Remove drops only the first match and ignores ids that are not
                        // present.
                        _allowedCategories.Remove((int)row["billing_category_id"]);
                        UnselectableCategories.Remove((int)row["billing_category_id"]);
                    }
                }
            }

            // Auto-selects only when exactly one id remains. Otherwise the previous
            // SelectedCategory is left untouched.
            if (_allowedCategories.Count == 1)
            {
                foreach (var cat in Services.BillingCategories)
                {
                    if (cat.Id == _allowedCategories[0])
                    {
                        SelectedCategory = new Category(cat.Id, cat.Name, string.Empty, true, false, cat.Path);
                    }
                }
            }

            _allowedCategoriesInitialised = true;
        }

        /// <summary>
        /// Walks up the parent chain, adding each missing parent to both the allowed and the
        /// unselectable lists. It stops at a root (ParentId 0), at an id not in the category cache,
        /// or at a parent that is already allowed.
        /// </summary>
        private void EnsureCategoryVisible(int categoryId)
        {
            BillingCategories cat = Services.BillingCategories.FirstOrDefault(a => a.Id == categoryId);
            if (cat != null && cat.ParentId != 0)
            {
                if (!AllowedCategories.Contains(cat.ParentId))
                {
                    AllowedCategories.Add(cat.ParentId);
                    UnselectableCategories.Add(cat.ParentId);
                    EnsureCategoryVisible(cat.ParentId);
                }
            }
        }

        /// <summary>
        /// Does nothing when the list is empty. If the first id is not in the cache, the selection
        /// stays as it was.
        /// </summary>
        public void SelectFirstCategory()
        {
            if (_allowedCategories.Count == 0) return;
            foreach (var cat in Services.BillingCategories)
            {
                if (cat.Id == _allowedCategories[0])
                {
                    SelectedCategory = new Category(cat.Id, cat.Name, string.Empty, true, false, cat.Path);
                }
            }
        }

        /// <summary>
        /// An id not found in the cache leaves the previous selection in place rather than clearing
        /// it.
        /// </summary>
        public void SetCategory(int id)
        {
            foreach (var cat in Services.BillingCategories)
            {
                if (cat.Id == id)
                {
                    SelectedCategory = new Category(cat.Id, cat.Name, string.Empty, true, false, cat.Path);
                }
            }
        }

        /// <summary>
        /// Returns 0 both when nothing is selected and when the selected id is no longer in the
        /// cache.
        /// </summary>
        public int SelectedCategoryCostCentreCode()
        {
            if (SelectedCategory != null)
            {
                foreach (var cat in Services.BillingCategories)
                {
                    if (cat.Id == SelectedCategory.Id)
                    {
                        return cat.CostCentreCodeId;
                    }
                }
            }
            return 0;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutInt("TimeTrackSettingsId", TimeTrackSettingsId);
            if (SelectedCategory != null)
            {
                // Written only when a category is selected. Load checks ContainsKey to match.
                saver.PutSerializable("SelectedCategory", SelectedCategory);
            }
            saver.PutIntArray("AllowedCategories", _allowedCategories.ToArray());
            saver.PutBool("AllowedCategoriesInitialised", _allowedCategoriesInitialised);
            saver.PutIntArray("UnselectableCategories", UnselectableCategories.ToArray());
            saver.PutString("Workflow", _workflow);
            saver.PutString("WorkflowState", _workflowState);
        }

        /// <summary>
        /// Assigns the backing fields directly, bypassing the Workflow and WorkflowState setters,
        /// so loading never triggers a rebuild or a database query.
        /// </summary>
        public override void Load(ILoader loader)
        {
            base.Load(loader);
            TimeTrackSettingsId = loader.GetInt("TimeTrackSettingsId");
            if (loader.ContainsKey("SelectedCategory"))
            {
                SelectedCategory = loader.GetSerializable<Category>("SelectedCategory");
            }
            _allowedCategories = new List<int>(loader.GetIntArray("AllowedCategories"));
            _allowedCategoriesInitialised = loader.GetBool("AllowedCategoriesInitialised");
            UnselectableCategories = new List<int>(loader.GetIntArray("UnselectableCategories"));
            _workflow = loader.GetString("Workflow");
            _workflowState = loader.GetString("WorkflowState");
        }

        public override void Reset()
        {
            base.Reset();
            TimeTrackSettingsId = 0;
            SelectedCategory = null;
            _allowedCategories = new List<int>();
            _allowedCategoriesInitialised = false;
            UnselectableCategories = new List<int>();
            _workflow = string.Empty;
            _workflowState = string.Empty;
        }
    }
}
