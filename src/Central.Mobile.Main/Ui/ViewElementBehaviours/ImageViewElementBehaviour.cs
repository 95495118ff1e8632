/*
 * Holds the image id for a clickable image element, read from the descriptor's HardText binding.
 */
using Central.Mobile.Main.Ui.ViewElements;

namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class ImageViewElementBehaviour : ViewElementBehaviour
    {
        #region Unique part
        public int ImageId { get; set; }
        #endregion

        #region Lifecycle

        protected override void PreInitialise()
        {
            base.PreInitialise();
            // ImageId stays 0 when the binding text is not a number.
            if (int.TryParse(Descriptor.GetBinding(ViewDescriptor.BindingType.HardText).Element, out int id))
            {
                ImageId = id;
            }
        }
        #endregion

        public override bool HasClick()
        {
            return true;
        }
    }
}
