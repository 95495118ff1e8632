using System;
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Forms;
using Central.Mobile.Main.Ui.Toolkit;
using Central.Mobile.Main.Utilities;
using Central.Mobile.Main.Webservices;

namespace Central.Mobile.Main.Ui
{
	/// <summary>
	/// Static class for using form helpers.
	/// </summary>
	public static class FormHelper
	{
		/// <summary>
		/// Interface for the form factory class.
		/// </summary>
		private interface IFormFactory
		{
			object GetForm();
		}

		/// <summary>
		/// Contains a list of available forms and their respective factory classes.
		/// </summary>
		private static Dictionary<string, IFormFactory> _forms;

		/// <summary>
		/// Method to fill the dictionary of forms and factory classes.
		/// </summary>
		/// <param name="forms">Form name: Factory class</param>
		private static void GetForms(Dictionary<string, IFormFactory> forms)
		{
			AddFormFactory<Worklog>(forms);
			AddFormFactory<TimeTrackBilling>(forms);
			AddFormFactory<BillingForm>(forms);
			AddFormFactory<InventorySearchForm>(forms);
		}

		/// <summary>
		/// Creates new factory class for given form.
		/// </summary>
		private static void AddFormFactory<T>(Dictionary<string, IFormFactory> forms) where T : Form, new()
		{
			// An instance is created only to read its name, so each registered form needs a
			// parameterless constructor.
			var newForm = new T();
			// Add throws if two forms report the same name.
			forms.Add(newForm.GetName(), new FormFactory<T>());
		}

		/// <summary>
		/// Get's new form object for given form name.
		/// </summary>
		public static Form GetNewForm(string name)
		{
			// The registry is filled on first request and reused afterwards.
			if (_forms == null)
			{
				_forms = new Dictionary<string, IFormFactory>();
				GetForms(_forms);
			}

			// The indexer throws KeyNotFoundException for a name that was never registered.
			var factory = _forms[name];
			return (Form)factory.GetForm();
		}

		/// <summary>
		/// Contains the factory implementation for the given form.
		/// </summary>
		private class FormFactory<T> : IFormFactory where T : new()
		{
			public Object GetForm()
			{
				return new T();
			}
		}

		/// <summary>
		/// Converts MobileFormProps string to a dictionary.
		/// </summary>
		public static void ParseMobileFormProps(string propsString, Dictionary<string, string> propsDictionary)
		{
			var pairs = propsString.Split(',');
			foreach (var pair in pairs)
			{
				var i = pair.IndexOf('=');
				if (i < 0)
					continue;
				// Splits at the first '=', so "a=b=c" stores key "a" with value "b=c". Entries
				// without '=' are skipped, and a repeated key keeps its last value.
				propsDictionary[pair.Substring(0,i)] = pair.Substring(i+1);
			};
		}
	}
}
