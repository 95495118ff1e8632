/*
 * Formats the element's bound text value, with an optional prefix of either the field name or the
 * workflow token's prefix and ref.
 */
namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
    public class SimpleTextViewElementBehaviour : ViewElementBehaviour
    {
        /// <summary>
        /// FieldName gives "Name: value". TokenRef turns prefix "T", ref 42 and value "Open" into
        /// "T42: Open". When the data source is not a workflow object, TokenRef falls back to the
        /// field-name form.
        /// </summary>
        public virtual string GetText(Prefix prefix = Prefix.FieldName)
        {
            var ret = GetDataSource().GetValue(GetDataDescriptor(), ViewDescriptor.BindingType.Text).ToString();
            switch (prefix)
            {
                case Prefix.None:
                    return ret;
                case Prefix.TokenRef when GetDataSource() is IWorkflowObject workflowObject:
                    return $"{workflowObject.GetPrefix()}{workflowObject.GetRef()}: {ret}";
                default:
                    return GetDataDescriptor().Name + ": " + ret;
            }
        }

        public string GetTokenPrefixedRef()
        {
            if (GetDataSource() is IWorkflowObject workflowObject)
            {
                return $"{workflowObject.GetPrefix()}{workflowObject.GetRef()}";
            }

            return string.Empty;
        }

        public enum Prefix
        {
            None,
            FieldName,
            TokenRef
        }
    }
}
