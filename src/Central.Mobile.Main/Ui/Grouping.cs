/*
 * Splits a workflow object group into sub-groups keyed by the major-transformed value of the
 * ordering option's column, then sorts the groups and their members. Four view descriptors built
 * from the same option give each group its key, display text, order key and the minor member sort;
 * the display text reads ViewColumn instead of Column. Groups whose key is null are moved to the
 * end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Ui
{
	public class Grouping{
		
		/// <summary>
		/// Null input yields an empty list. Example: keys "B", null, "A" with an ascending option
		/// give groups A, B, then the null-key group.
		/// </summary>
		public List<WorkflowObjectGroup> GroupObjects(WorkflowOrderOption grouping, WorkflowObjectGroup objects)
		{
			var groupedObjects = new List<WorkflowObjectGroup>();
			if (objects == null){
				return groupedObjects;
			}

			var viewMajorVd = new ViewDescriptor("grouping");
			viewMajorVd.AddBinding(ViewDescriptor.BindingType.Text, new ViewDescriptor.Binding
			{
				Element = grouping.Column,
				ViewTransform = grouping.ViewTransformMajor
			});
			var viewMinorVd = new ViewDescriptor("grouping");
			viewMinorVd.AddBinding(ViewDescriptor.BindingType.Text, new ViewDescriptor.Binding{
				Element = grouping.Column, 
				ViewTransform = grouping.ViewTransformMinor
			});
			var viewSortVd = new ViewDescriptor("grouping");
			viewSortVd.AddBinding(ViewDescriptor.BindingType.Text, new ViewDescriptor.Binding
			{
				Element = grouping.Column,
				ViewTransform = grouping.ViewTransformSort
			});
			var viewDisplayVd = new ViewDescriptor("grouping");
			viewDisplayVd.AddBinding(ViewDescriptor.BindingType.Text, new ViewDescriptor.Binding{
				Element = grouping.ViewColumn, 
				ViewTransform = grouping.ViewTransformMajor
			});
			
			foreach (IWorkflowObject obj in  objects.Objects){
				object groupBy = obj.GetDataSource().GetValue(viewMajorVd, ViewDescriptor.BindingType.Text);
				WorkflowObjectGroup savedGroup = null;
				// Linear scan for an existing group: a null key matches a group whose SortObject
				// is null, otherwise Equals decides.
				foreach (var group in groupedObjects){
					if (group != null){
						if (group.SortObject == null && groupBy == null || group.SortObject != null && group.SortObject.Equals(groupBy)){
							savedGroup = group;
						}
					}
				}
				// A new group takes its untransformed key, display text and order key from the
				// first object seen with that key.
				if (savedGroup == null){
					var newGroup = new WorkflowObjectGroup(objects.Workflow);
					object untransformed = obj.GetDataSource().GetUntransformedValue(viewMajorVd, ViewDescriptor.BindingType.Text);
					newGroup.OrderOption = grouping;
					newGroup.UntransformedSortObject = untransformed;
					newGroup.DisplayObject = obj.GetDataSource().GetValue(viewDisplayVd, ViewDescriptor.BindingType.Text);
					newGroup.SortObject = groupBy;
					newGroup.OrderObject = obj.GetDataSource().GetValue(viewSortVd, ViewDescriptor.BindingType.Text);

					groupedObjects.Add(newGroup);
					savedGroup = newGroup;
				}
				savedGroup.Add(obj);
			}
			
			// Desc above zero sorts groups descending by OrderObject; zero or below sorts
			// ascending.
			if (grouping.Desc > 0)
			{
				groupedObjects = groupedObjects.OrderByDescending(o => o.OrderObject).ToList();
			}
			else
			{
				groupedObjects = groupedObjects.OrderBy(o => o.OrderObject).ToList();
			}

			var blankGroup = new List<WorkflowObjectGroup>();
			foreach (var group in groupedObjects){
				if (group.SortObject == null){
					blankGroup.Add(group);
				}
				// Task groups with no order column sort members by perform_date under the minor
				// transform, following Desc; other groups call OrderBy by ref and then by the
				// minor value.
				if (string.IsNullOrEmpty(group.OrderOption.Column) && group.Workflow == "Tasks"){
					var viewPerfDateVd = new ViewDescriptor("grouping");
					viewPerfDateVd.AddBinding(ViewDescriptor.BindingType.Text, new ViewDescriptor.Binding{
						Element = "perform_date", 
						ViewTransform = group.OrderOption.ViewTransformMinor
					});
					if (group.OrderOption.Desc > 0)
						group.OrderByDescending(o => o.GetDataSource().GetValue(viewPerfDateVd, ViewDescriptor.BindingType.Text));
					else
						group.OrderBy(o => o.GetDataSource().GetValue(viewPerfDateVd, ViewDescriptor.BindingType.Text));
				}else
				{
					group.OrderBy(o => o.GetRef());
					group.OrderBy(o => o.GetDataSource().GetValue(viewMinorVd, ViewDescriptor.BindingType.Text));
				}
			}
			
			// Null-key groups are removed and re-added at the end, in the order they had after the
			// sort.
			groupedObjects.RemoveAll(x => x.SortObject == null);
			foreach (var group in blankGroup){
				groupedObjects.Add(group);
			}
			
			return groupedObjects;
		}
		
		
	}
}
