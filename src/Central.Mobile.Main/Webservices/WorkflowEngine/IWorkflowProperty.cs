namespace Central.Mobile.Main.Webservices.WorkflowEngine {
    /// <summary>
    /// A class that represents a workflow property, which consists of
    /// a property name and value.
    /// </summary>
    public interface IWorkflowProperty {
        /// <summary>
        /// Gets or sets the property name.
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Gets or sets the property value.
        /// </summary>
        string Value { get; set; }
    }
}
