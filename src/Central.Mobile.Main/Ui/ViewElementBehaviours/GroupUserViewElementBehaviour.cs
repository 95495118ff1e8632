/*
 * Drives a two-step picker: first a user group for a workflow, then a member of that group.
 * Setting Workflow reloads Groups through CRM data access, and setting SelectedGroup reloads
 * Users, so the order of assignment matters. Load sets Workflow, then SelectedGroup, then
 * SelectedUser, which rebuilds both lists before the user is restored. Selections are stored as
 * refs, with 0 meaning none, and index helpers translate between list positions and refs.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Webservices.Data;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class GroupUserViewElementBehaviour : ViewElementBehaviour
    {
        #region Unique part
        /// <summary>
        /// Reset writes this field directly, so clearing it does not trigger a reload.
        /// </summary>
        private string _workflow = string.Empty;
        private int _selectedGroup = 0;

        /// <summary>
        /// Passed to the group query. Set it before Workflow, because the Workflow setter loads
        /// groups immediately.
        /// </summary>
        public bool AssignableOnly { get; set; } = true;
        public int SelectedUser { get; set; }
        public List<RefNameItem> Groups { get; set; } = new List<RefNameItem>();
        public List<RefNameItem> Users { get; set; } = new List<RefNameItem>();

        public string Workflow
        {
            get => _workflow;
            set
            {
                _workflow = value;
                // Runs even when the value is unchanged.
                LoadGroups();
            }
        }
        public int SelectedGroup 
        {
            get => _selectedGroup;
            set
            {
                _selectedGroup = value;
                LoadUsers();
            } 
        }

        public override bool ShouldShow()
        {
            return true;
        }

        public void LoadGroups()
        {
            // Cleared first, so after a query error the list is left empty.
            Groups.Clear();

            var result = Services.CrmDataAccess.GetComponentUserGroups(_workflow, this.AssignableOnly, true);
            if (result.HasErrors())
            {
                Services.Log.Error("GroupUserViewElement", "Error loading groups: " + result.GetError());
                return;
            }

            foreach (var row in result.GetValue().Tables[0].Rows)
            {
                // Expects table 0 to have an int "ref" column and a string "group_name" column.
                Groups.Add(new RefNameItem((int)row["ref"], (string)row["group_name"]));
            }
        }

        public void LoadUsers()
        {
            Users.Clear();

            // A zero or negative group leaves Users empty without querying.
            if (SelectedGroup > 0)
            {
                var result = Services.CrmDataAccess.GetGroupMembers(SelectedGroup, true);
                if (result.HasErrors())
                {
                    Services.Log.Error("GroupUserViewElement", "Error loading group members: " + result.GetError());
                    return;
                }

                foreach (var row in result.GetValue().Tables[0].Rows)
                {
                    // The display name is the first name and surname joined by a space.
                    Users.Add(new RefNameItem((int)row["person_ref"], (string)row["first_name"] + " " + (string)row["surname"]));
                }
            }
        }

        public string SelectedGroupName()
        {
            foreach (var g in Groups)
            {
                if (g.Ref == SelectedGroup) return g.Name;
            }
            // Shown when SelectedGroup matches no loaded group, including when it is 0.
            return "[Select a Group]";
        }

        public string SelectedUserName()
        {
            foreach (var u in Users)
            {
                if (u.Ref == SelectedUser) return u.Name;
            }
            return "[Select a User]";
        }

        public void SetSelectedGroupIndex(int index)
        {
            // An out-of-range index such as -1 selects group 0 and, through the setter, clears
            // Users. A valid index loads that group's members.
            this.SelectedGroup = index >= 0 && index < Groups.Count ? Groups[index].Ref : 0;
        }

        public void SetSelectedUserIndex(int index)
        {
            this.SelectedUser = index >= 0 && index < Users.Count ? Users[index].Ref : 0;
        }

        /// <summary>
        /// Returns -1 when the selected ref is not in Groups.
        /// </summary>
        public int GetSelectedGroupIndex()
        {
            int i = 0;
            foreach (var x in Groups)
            {
                if (x.Ref == this.SelectedGroup) return i;
                i++;
            }
            return -1;
        }

        public int GetSelectedUserIndex()
        {
            int i = 0;
            foreach (var x in Users)
            {
                if (x.Ref == this.SelectedUser) return i;
                i++;
            }
            return -1;
        }
        #endregion

        #region Lifecycle
        public override void Save(ISaver saver)
        {
            base.Save(saver);

            saver.PutString(nameof(Workflow), Workflow);
            saver.PutInt(nameof(SelectedGroup), SelectedGroup);
            saver.PutInt(nameof(SelectedUser), SelectedUser);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);

            // Order matters: groups must be loaded before the group selection reloads users.
            Workflow = loader.GetString(nameof(Workflow));
            SelectedGroup = loader.GetInt(nameof(SelectedGroup));
            SelectedUser = loader.GetInt(nameof(SelectedUser));
        }

        public override void Reset()
        {
            base.Reset();

            _workflow = string.Empty;
            _selectedGroup = 0;
            AssignableOnly = true;
            SelectedUser = 0;
            Groups = new List<RefNameItem>();
            Users = new List<RefNameItem>();
        }
        #endregion

        public class RefNameItem
        {
            public RefNameItem(int @ref, string name)
            {
                Ref = @ref;
                Name = name;
            }
            public int Ref { get; set; }
            public string Name { get; set; }
            public override string ToString()
            {
                return Name;
            }
        }
    }
}
