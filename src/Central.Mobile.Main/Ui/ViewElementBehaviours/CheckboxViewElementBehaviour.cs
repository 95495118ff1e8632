/*
 * Checkbox element whose checked state and alignment are persisted through Save and Load.
 */
using Central.Mobile.Main.Ui.Persistance;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class CheckboxViewElementBehaviour : ViewElementBehaviour
    {
        public bool Checked { get; set; }

        public bool RightAlign { get; set; }

        public override bool ShouldShow()
        {
            return true;
        }

        public override void Save(ISaver saver)
        {
            base.Save(saver);
            saver.PutBool("Checked", Checked);
            saver.PutBool("RightAlign", RightAlign);
        }

        public override void Load(ILoader loader)
        {
            base.Load(loader);
            Checked = loader.GetBool("Checked");
            RightAlign = loader.GetBool("RightAlign");
        }

        /// <summary>
        /// Clears Checked but keeps RightAlign, because alignment is layout configuration rather
        /// than user input.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            Checked = false;
        }
    }
}
