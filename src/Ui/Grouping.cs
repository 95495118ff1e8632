using System;
using System.Collections.Generic;
using System.Linq;
using static Central.Mobile.Main.Database.DbClasses;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Ui
{
	public class Grouping{
		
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
				foreach (var group in groupedObjects){
					if (group != null){
						if (group.SortObject == null && groupBy == null || group.SortObject != null && group.SortObject.Equals(groupBy)){
							savedGroup = group;
						}
					}
				}
				if (savedGroup == null){
					var tempRows = new WorkflowObjectGroup(objects.Workflow);
					object untransformed = obj.GetDataSource().GetUntransformedValue(viewMajorVd, ViewDescriptor.BindingType.Text);;
					tempRows.OrderOption = grouping;
					tempRows.UntransformedSortObject = untransformed;
					tempRows.DisplayObject = obj.GetDataSource().GetValue(viewDisplayVd, ViewDescriptor.BindingType.Text);
					tempRows.SortObject = groupBy;
					tempRows.OrderObject = obj.GetDataSource().GetValue(viewSortVd, ViewDescriptor.BindingType.Text);

					groupedObjects.Add(tempRows);
					savedGroup = tempRows;
				}
				savedGroup.Add(obj);
			}
			
			if (grouping.Desc > 0)
			{
				groupedObjects = groupedObjects.OrderByDescending(o => o.OrderObject).ToList();
			}
			else
			{
				groupedObjects = groupedObjects.OrderBy(o => o.OrderObject).ToList();
			}

			var blankGroup = new List<WorkflowObjectGroup>();
			foreach (var WorkflowObjectGroup in groupedObjects){
				if (WorkflowObjectGroup.SortObject == null){
					blankGroup.Add(WorkflowObjectGroup);
				}
				if (string.IsNullOrEmpty(WorkflowObjectGroup.OrderOption.Column) && WorkflowObjectGroup.Workflow == "Tasks"){
					var viewPerfDateVd = new ViewDescriptor("grouping");
					viewPerfDateVd.AddBinding(ViewDescriptor.BindingType.Text, new ViewDescriptor.Binding{
						Element = "perform_date", 
						ViewTransform = WorkflowObjectGroup.OrderOption.ViewTransformMinor
					});
					if (WorkflowObjectGroup.OrderOption.Desc > 0)
						WorkflowObjectGroup.OrderByDescending(o => o.GetDataSource().GetValue(viewPerfDateVd, ViewDescriptor.BindingType.Text));
					else
						WorkflowObjectGroup.OrderBy(o => o.GetDataSource().GetValue(viewPerfDateVd, ViewDescriptor.BindingType.Text));
				}else
				{
					WorkflowObjectGroup.OrderBy(o => o.GetRef());
					WorkflowObjectGroup.OrderBy(o => o.GetDataSource().GetValue(viewMinorVd, ViewDescriptor.BindingType.Text));
				}
			}
			
			groupedObjects.RemoveAll(x => x.SortObject == null);
			foreach (var WorkflowObjectGroup in blankGroup){
				groupedObjects.Add(WorkflowObjectGroup);
			}
			
			return groupedObjects;
		}
		
		
	}
}
