/*
 * Groups the category selection mode options with the item-checked callback signature.
 */
using System;

namespace Central.Mobile.Main {
    public class Categorisation {
        public enum Mode {
            Single,
            Multiple
        }

        public delegate void ItemCheckedEventHandler(object sender, CategorySelectionEventArgs eventArgs);
    }
}
