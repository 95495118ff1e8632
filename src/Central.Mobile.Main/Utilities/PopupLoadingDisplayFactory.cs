/*
 * Tracks the one overlay currently shown: setting a new one hides the old, and unsetting clears
 * the tracking only for the tracked overlay.
 */
namespace Central.Mobile.Main.Utilities
{
    public class PopupLoadingDisplayFactory : ModalLoadingDisplayFactory
    {
        private IModalLoadingDisplay _current;

        public override IModalLoadingDisplay GetCurrent(out GetCurrentReturnType returnType)
        {
            // With none tracked, the caller gets a fresh overlay that is neither shown nor
            // tracked, marked New.
            returnType = _current == null ? GetCurrentReturnType.New : GetCurrentReturnType.AlreadyVisible;
            return _current ?? new PopupLoadingDisplay();
        }

        public override IModalLoadingDisplay GetNew()
        {
            var display = new PopupLoadingDisplay();
            SetLoadingOverlay(display);
            return display;
        }

        public override void SetLoadingOverlay(IModalLoadingDisplay overlay)
        {
            if (_current != null && _current != overlay)
            {
                _current.Hide();
            }
            _current = overlay;
            overlay.Show();
        }

        public override void UnsetLoadingOverlay(IModalLoadingDisplay overlay)
        {
            overlay.Hide();
            // An overlay that is no longer current is still hidden but leaves the tracked one in
            // place.
            if (_current == overlay)
            {
                _current = null;
            }
        }
    }
}
