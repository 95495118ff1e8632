/*
 * Fetches the workflow transitions for an object's token and caches the result, then answers from
 * that cache: GetTransitions filters for transitions allowed in the mobile UI and GetTransition
 * finds one by id. LoadTransitions must have stored a result first, since both readers use the
 * cached value.
 */
using System;
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Toolkit;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui
{
	public class TransitionLoader
	{
		const bool CHECK_TRANSITION_MOBILE_UI = true;

		private ReturnValue<List<WorkflowTransitionMobile>> _transitionsReturn;

		/// <summary>
		/// Fetches at most three times while there is no result or it has errors, returning false
		/// at once when offline; a cached error-free result skips fetching.
		/// </summary>
		public bool LoadTransitions(IWorkflowObject wfObj)
		{
			var attempts = 0;
			while ((_transitionsReturn == null || _transitionsReturn.HasErrors()) && attempts++ < 3)
			{
				if (!Services.CentralInstance.IsOnline())
				{
					return false;
				}
				_transitionsReturn = Services.WorkflowEngine.GetTransitions(wfObj.GetTokenId());
			}
			return !_transitionsReturn.HasErrors();
		}

		public List<WorkflowTransitionMobile> GetTransitions()
		{
			var transitionFound = false;
			var transitions = _transitionsReturn.GetValue();
			var filteredTransitions = new List<WorkflowTransitionMobile>();
			foreach (var workflowTransitionMobile in transitions)
			{
				// Kept when allow_mobile_ui is "true" in any case, or when it is absent and
				// allow_desktop_ui is "true"; e.g. desktop "True" alone passes, desktop "true"
				// with mobile "false" does not.
				if ((workflowTransitionMobile.Properties.ContainsKey("allow_desktop_ui")
				     && workflowTransitionMobile.Properties["allow_desktop_ui"].ToLower() == "true"
				     && !workflowTransitionMobile.Properties.ContainsKey("allow_mobile_ui"))
				    || (workflowTransitionMobile.Properties.ContainsKey("allow_mobile_ui")
				        && workflowTransitionMobile.Properties["allow_mobile_ui"].ToLower() == "true"))
				{
					filteredTransitions.Add(workflowTransitionMobile);
					transitionFound = true;
				}
			}
			// An empty filtered list is returned as null.
			if (transitionFound)
				return filteredTransitions;
			return null;
		}

		/// <summary>
		/// Searches all loaded transitions, not only the filtered ones.
		/// </summary>
		public WorkflowTransitionMobile GetTransition(string transitionId)
		{
			var transitions = _transitionsReturn.GetValue();
			foreach (var workflowTransitionMobile in transitions)
			{
				if (workflowTransitionMobile.Id == transitionId)
					return workflowTransitionMobile;
			}
			return null;
		}
	}
}
