/*
 * Carries the list position of a category item and whether it is selected.
 */
using System;

namespace Central.Mobile.Main {
	public class CategorySelectionEventArgs : EventArgs {
		public int Position { get; set; }
		public bool Selected { get; set; }

	}
}
