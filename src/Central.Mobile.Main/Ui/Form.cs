/*
 * Defines the base for forms that hold a workflow transition. Subclasses supply the names, the
 * cancel-prompt text and the load, confirm, cancel and leave handlers, while the base keeps the
 * view context and the transition. SetContext should come before actions run, because
 * ExecuteAction passes Context to each action and then refreshes it. Save writes the transition
 * before the subclass's OnSave, and Restore reads it back before OnRestore, so subclasses persist
 * only their own state. Helpers build a performed_action DataSet and rewrite an XML declaration to
 * utf-8.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Ui.Persistance;
using Central.Mobile.Main.Ui.ViewElementBehaviours;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;

namespace Central.Mobile.Main.Ui
{
	public abstract class Form
	{
		
		protected IViewElementContext Context;

		public WorkflowTransitionMobile Transition { get; set; }

		public abstract string GetName();

		public abstract string GetUiName();

		public abstract string GetCancelPromptTitle();

		public abstract string GetCancelPromptMessage();

		public void SetContext(IViewElementContext viewElementContext)
		{
			Context = viewElementContext;
		}

		public virtual void OnShow() { }

		public virtual string OnValidate() { return null; }

		public virtual void OnShowNewViewElement(ViewElementBehaviour behaviour) { }

		public abstract void OnLoad(Dictionary<string, string> props);
		public abstract Task<string> OnConfirm();
		public abstract void OnCancel();
		public abstract void OnLeave();
		public virtual void OnPause() { }
		public virtual void OnResume() { }

		public void Save(ISaver saver)
		{
			saver.PutByteArray("FormTransition", BinarySerializer.Serialize(Transition));
			OnSave(saver);
		}

		public void Restore(ILoader loader)
		{
			// Transition is replaced only when the key exists; otherwise the current value is
			// kept.
			if (loader.ContainsKey("FormTransition"))
				Transition = BinarySerializer.Deserialize<WorkflowTransitionMobile>(loader.GetByteArray("FormTransition"));
			OnRestore(loader);
		}

		protected abstract void OnSave(ISaver saver);

		protected abstract void OnRestore(ILoader loader);
		
		public virtual bool ShouldAskBeforeLeaving()
		{
			return false;
		}

		public virtual void FillListWithActions(List<FormAction> list, FormActionFactory factory)
		{

		}

		/// <summary>
		/// Returns quietly when CanExecuteAction refuses; otherwise logs the action, runs
		/// PreExecuteAction, then executes it. Background actions run on a thread-pool task and
		/// only the refresh is marshalled to the UI thread, and the method does not wait for them;
		/// other actions run and refresh together on the UI thread.
		/// </summary>
		public void ExecuteAction(FormAction action)
		{
			if (!CanExecuteAction(action))
				return;

			Services.Log.Event("Form", "Execute Form Action: " + action.GetDisplayText());

			PreExecuteAction(action);

			if (action.IsBackgroundTask())
			{
				Task.Run(() =>
				{
					action.ExecuteTask(Context);
					Services.ThreadingHelper.InvokeOnUiThread(() =>
					{
						// A null Context skips the refresh.
						Context?.InvalidateAndRefresh();
					});
				});
			}
			else
			{
				Services.Log.Info("Form", "aServices.ThreadingHelper == null: " + (Services.ThreadingHelper == null));
				Services.ThreadingHelper.InvokeOnUiThread(() =>
				{
					action.ExecuteTask(Context);
					Context?.InvalidateAndRefresh();
				});
			}
		}

		public virtual bool CanExecuteAction(FormAction action)
		{
			return true;
		}
		
		public virtual void PreExecuteAction(FormAction action)
		{

		}
		
		public virtual void FormActionCompleted(FormAction action)
		{

		}

		/// <summary>
		/// Builds a one-table DataSet whose performed_action columns are the ones
		/// AddPerformedAction fills.
		/// </summary>
		protected DataSet CreatePerformedActionsDataSet()
		{
			DataSet performedActions = new DataSet()
			{
				Tables = { "performed_action" }
			};
			performedActions.Tables[0].Columns.Add(new DataColumn("token_id", typeof(int)));
			performedActions.Tables[0].Columns.Add(new DataColumn("section", typeof(string)));
			performedActions.Tables[0].Columns.Add(new DataColumn("item_id", typeof(long)));
			performedActions.Tables[0].Columns.Add(new DataColumn("action", typeof(string)));
			performedActions.Tables[0].Columns.Add(new DataColumn("performed_date", typeof(DateTime)));
			performedActions.Tables[0].Columns.Add(new DataColumn("transition", typeof(string)));
			performedActions.Tables[0].Columns.Add(new DataColumn("interface", typeof(string)));
			performedActions.Tables[0].Columns.Add(new DataColumn("action_number", typeof(int)));
			return performedActions;
		}

		/// <summary>
		/// action_number is the row count before the add plus one, so the first row gets 1 and the
		/// third gets 3; performed_date, transition and interface are not set here.
		/// </summary>
		protected void AddPerformedAction(DataSet performedActions, int tokenId, string section, long itemId, string action)
		{
			DataRow row = performedActions.Tables["performed_action"].NewRow();
			row["token_id"] = tokenId;
			row["section"] = section;
			row["item_id"] = itemId;
			row["action"] = action;
			row["action_number"] = performedActions.Tables[0].Rows.Count + 1;
			performedActions.Tables["performed_action"].Rows.Add(row);
		}

		/// <summary>
		/// Drops a leading utf-16 declaration and always prepends a utf-8 one, e.g. '&lt;?xml
		/// version="1.0" encoding="utf-16"?&gt;&lt;a/&gt;' becomes the same text with utf-8; input
		/// without that exact prefix simply gets the utf-8 declaration put in front.
		/// </summary>
		protected string SetEncoding(string xml)
		{
			string xmlDefault = "<?xml version=\"1.0\" encoding=\"utf-16\"?>";
			string xmlUtf8 = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
			if (xml.StartsWith(xmlDefault))
			{
				xml = xml.Substring(xmlDefault.Length);
			}
			xml = xmlUtf8 + xml;
			return xml;
		}

		public virtual bool ShouldShow()
		{
			return true;
		}

		public virtual bool ShouldShowViewElement(ViewElementBehaviour behaviour)
		{
			return true;
		}

		public virtual void OnViewElementValueChanged(ViewElementBehaviour behaviour)
		{

		}
	}
}
