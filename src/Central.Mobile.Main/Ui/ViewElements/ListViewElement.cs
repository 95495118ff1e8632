/*
 * Builds one of two layouts once, from the options the behaviour has at creation. Single selection
 * that is not a checkbox behaviour gets a picker; anything else gets a stack with a checkbox row
 * per option, plus a note entry for the note variant. Every control writes to the behaviour
 * through Edit, and Fill copies SelectedIndices and IsEditable back into whichever controls were
 * built.
 */
using System.Collections.Generic;
using System.Linq;
using Central.Mobile.Main.Ui.ViewElementBehaviours.SurveyQuestions;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.ViewElements
{
    // A checklist question answered with its options: one picked (option, pass or fail), any ticked (list), or one box to tick
    // with the question beside it (check), and a note (check with note).
    public class ListViewElement : InputViewElement<ListViewElementBehaviour>
    {
        private readonly Picker _picker = new Picker();
        private readonly Entry _note = new Entry { Placeholder = "Note" };
        private readonly StackLayout _stack = new StackLayout();
        private readonly List<CheckBox> _boxes = new List<CheckBox>();

        /// <summary>
        /// True for both checkbox behaviour types, which put the title label beside their box
        /// instead of above the options.
        /// </summary>
        private bool IsCheck => Behaviour is CheckboxViewElementBehaviour || Behaviour is CheckboxNoteViewElementBehaviour;

        protected override View CreateView()
        {
            // A null option array is treated as empty, giving an empty picker or a stack with no
            // boxes.
            var options = Behaviour.Options ?? new ListViewElementBehaviour.Option[0];
            if (Behaviour.SelectionType == ListViewElementBehaviour.SelectionTypeEnum.Single && !IsCheck)
            {
                options.ToList().ForEach(o => _picker.Items.Add(o.Text));
                _picker.SelectedIndexChanged += (s, e) => Edit(() => Behaviour.SetSelected(_picker.SelectedIndex, true));
                return _picker;
            }
            if (!IsCheck)
            {
                _stack.Children.Add(TitleLabel);
            }
            for (var i = 0; i < options.Length; i++)
            {
                // Copied on each pass so each handler captures its own index and not the loop
                // variable's final value.
                var index = i;
                var box = new CheckBox();
                _boxes.Add(box);
                box.CheckedChanged += (s, e) => Edit(() => Behaviour.SetSelected(index, e.Value));
                _stack.Children.Add(IsCheck ? Row(box, TitleLabel) : Row(box, new Label { Text = options[i].Text }));
            }
            if (Behaviour is CheckboxNoteViewElementBehaviour note)
            {
                _note.TextChanged += (s, e) => Edit(() => note.Note = e.NewTextValue ?? "");
                _stack.Children.Add(_note);
            }
            return _stack;
        }

        protected override void Fill()
        {
            _picker.Title = TitleText;
            // The picker shows the smallest selected index, or -1 (nothing) when none is selected;
            // in the checkbox layout the picker is filled but never shown.
            _picker.SelectedIndex = Behaviour.SelectedIndices.Count > 0 ? Behaviour.SelectedIndices.Min : -1;
            _picker.IsEnabled = _note.IsEnabled = Behaviour.IsEditable;
            for (var i = 0; i < _boxes.Count; i++)
            {
                // Each box mirrors whether its index is in SelectedIndices; for example, {0, 2}
                // ticks the first and third boxes.
                _boxes[i].IsChecked = Behaviour.SelectedIndices.Contains(i);
                _boxes[i].IsEnabled = Behaviour.IsEditable;
            }
            if (Behaviour is CheckboxNoteViewElementBehaviour note && (_note.Text ?? "") != note.Note)
            {
                _note.Text = note.Note;
            }
        }
    }
}
