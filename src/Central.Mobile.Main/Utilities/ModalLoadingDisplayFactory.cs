namespace Central.Mobile.Main.Utilities
{
    /// <summary>
    /// Factory class for creating IModalLoadingDisplay objects.
    /// </summary>
    public abstract class ModalLoadingDisplayFactory
    {
        /// <summary>
        /// The return type associated with GetCurrent() on the factory. 
        /// </summary>
        public enum GetCurrentReturnType
        {
            /// <summary>
            /// The current display is a new display.
            /// </summary>
            New,

            /// <summary>
            /// The current display was already visible.
            /// </summary>
            AlreadyVisible
        };

        /// <summary>
        /// Gets the current modal loading display. 
        /// </summary>
        /// <param name="returnType">
        /// An out parameter that indicates whether the display was just created or 
        /// was already visible.</param>
        public abstract IModalLoadingDisplay GetCurrent(out GetCurrentReturnType returnType);

        /// <summary>
        /// Get the current modal loading display. 
        /// </summary>
        public IModalLoadingDisplay GetCurrent()
        {
            // returnType is discarded, so this overload cannot tell a newly created display from
            // one that was already visible. Callers that need to know whether this call created
            // the display must use the out overload.
            GetCurrentReturnType returnType;
            return GetCurrent(out returnType);
        }

        /// <summary>
        /// Gets a new modal loading display. This will be the only display that
        /// is visible.
        /// </summary>
        public abstract IModalLoadingDisplay GetNew();

        /// <summary>
        /// Sets the given loading display as the only one that should be visible
        /// </summary>
        public abstract void SetLoadingOverlay(IModalLoadingDisplay overlay);

        /// <summary>
        /// Unsets the given display, making it invisible.
        /// </summary>
        public abstract void UnsetLoadingOverlay(IModalLoadingDisplay overlay);
    }
}
