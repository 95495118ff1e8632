/*
 * Holds a list of options, each with an id and text, plus the index of the chosen one. SelectedId
 * and SelectedText read through SelectedIndex with a range check, so -1 or any stale index gives
 * an empty id and a "[No Selection]" label. Save and Load persist the whole list as well as the
 * index.
 */
using System.Collections.Generic;
using Central.Mobile.Main.Ui.Checklists;
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class OptionViewElementBehaviour : ViewElementBehaviour
    {
        public List<Option> Options { get; set; } = new List<Option>();
        /// <summary>
        /// -1 means nothing is selected.
        /// </summary>
        public int SelectedIndex { get; set; } = -1;
        public string SelectedId
        {
            get
            {
                if (SelectedIndex < 0 || SelectedIndex >= Options.Count) return "";
                return Options[SelectedIndex].Id;
            }
        }
        public string SelectedText
        {
            get
            {
                if (SelectedIndex < 0 || SelectedIndex >= Options.Count) return "[No Selection]";
                return Options[SelectedIndex].Text;
            }
        }

        public override bool ShouldShow()
        {
            return true;
        }

        #region Lifecycle
        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutSerializable(nameof(Options), Options);
            saver.PutInt(nameof(SelectedIndex), SelectedIndex);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            Options = loader.GetSerializable<List<Option>>(nameof(Options));
            SelectedIndex = loader.GetInt(nameof(SelectedIndex));
        }

        public override void Reset()
        {
            base.Reset();

            Options = new List<Option>();
            SelectedIndex = -1;
        }
        #endregion

        public class Option
        {
            public Option() { }
            public Option(string id, string text)
            {
                Id = id;
                Text = text;
            }
            public string Id { get; set; }
            public string Text { get; set; }
            /// <summary>
            /// Returns Text, so any list that displays items through ToString shows the label.
            /// </summary>
            public override string ToString()
            {
                return Text;
            }
        }
    }
}
