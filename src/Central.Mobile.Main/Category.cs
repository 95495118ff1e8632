/*
 * Builds flat category records from stored categorisation rows, working out from the whole list
 * whether each one has children and what its full ancestor path is. Both factories copy fields
 * from the row, scan the list for rows that name it as their parent, then walk parent links upward
 * to form the display path. Equality and hashing use only Id.
 */
using System.Collections.Generic;
using System.Linq;
using static Central.Mobile.Main.Database.DbClasses;

namespace Central.Mobile.Main
{
    public class Category
    {
        public Category()
        {
        }

        public Category(int id, string name, string desc, bool selectable, bool hasChildren, string path)
        {
            Id = id;
            Name = name;
            Description = desc;
            Selectable = selectable;
            HasChildren = hasChildren;
            Path = path;
        }

        public Category(int id, string name, string desc, bool selectable, bool hasChildren, int parentId, int categorisationTypeId, string path)
        {
            Id = id;
            Name = name;
            Description = desc;
            Selectable = selectable;
            HasChildren = hasChildren;
            ParentId = parentId;
            CategorisationTypeId = categorisationTypeId;
            Path = path;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Selectable { get; set; }
        public bool HasChildren { get; set; }
        public int ParentId { get; set; }
        public int CategorisationTypeId { get; set; }
        public string Path { get; set; }
        public bool Deleted { get; set; }

        /// <summary>
        /// Expects categories to hold the full set, including from itself and all of its ancestors;
        /// Path is empty if from is not in the list.
        /// </summary>
        public static Category CreateCategory(CategorisationItem from, List<CategorisationItem> categories)
        {
            var category = new Category();
            category.Id = from.Id;
            category.Name = from.Name;
            // The stored flag is numeric, and any positive value counts as selectable.
            category.Selectable = from.Selectable > 0;
            category.HasChildren = categories.Count(r => r.ParentId == category.Id) > 0;
            category.Description = from.Description;
            category.ParentId = from.ParentId;
            category.CategorisationTypeId = from.CategorisationTypeId;
            category.Path = category.GeneratePath(categories);
            category.Deleted = from.Deleted;
            return category;
        }

        /// <summary>
        /// Looks the row up by id, so the id must be present in categories.
        /// </summary>
        public static Category CreateCategory(int id, List<CategorisationItem> categories)
        {
            var from = categories.Where(r => r.Id == id)?.FirstOrDefault();

            var category = new Category();
            category.Id = from.Id;
            category.Name = from.Name;
            category.Selectable = from.Selectable > 0;
            category.HasChildren = categories.Count(r => r.ParentId == category.Id) > 0;
            category.Description = from.Description;
            category.ParentId = from.ParentId;
            category.CategorisationTypeId = from.CategorisationTypeId;
            category.Path = category.GeneratePath(categories);
            category.Deleted = from.Deleted;
            return category;
        }

        /// <summary>
        /// Starts from this category's own row and prepends each parent name. For rows 5 Bolts
        /// (parent 2) and 2 Hardware (parent 0) it gives "Hardware &gt; Bolts". A ParentId of 0
        /// marks the root, and a parent id missing from the list ends the walk with the path built
        /// so far.
        /// </summary>
        private string GeneratePath(List<CategorisationItem> categories)
        {
           var category = categories.Where(r => r.Id == this.Id)?.FirstOrDefault();
            if (category == null)
                return string.Empty;

            var path = category.Name;
            while (category.ParentId != 0)
            {
                category = categories.Where(r => r.Id == category.ParentId)?.FirstOrDefault();
                if (category == null)
                    break;
                path = category.Name + " > " + path;
            }

            return path;
        }

        public override bool Equals(object obj)
        {
            // Two categories match when their Ids match, whatever their other fields hold; an
            // object that is not a Category gives a null Id here and so never matches.
            return (obj as Category)?.Id == this.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        /// <summary>
        /// Swaps triple-space separators for " &gt; "; paths built by GeneratePath already use "
        /// &gt; ".
        /// </summary>
        public override string ToString()
        {
            return Path.Replace("   ", " > ");
        }
    }
}
