/*
 * Shows a title and a value: the title is the descriptor name, and the text is a fixed HardText
 * binding when present, otherwise the trimmed bound value from the data source.
 */
namespace Central.Mobile.Main.Ui.ViewElementBehaviours
{
	public class TitleAndTextViewElementBehaviour : SimpleTextViewElementBehaviour
	{
        public override bool HasClick()
        {
            return false;
        }

	    public virtual string GetTitle()
	    {
	        return Descriptor.Name;
	    }

	    public override string GetText(Prefix prefix = Prefix.FieldName)
	    {
	        if (Descriptor.Bindings.ContainsKey(ViewDescriptor.BindingType.HardText))
	        {
	            return Descriptor.GetBinding(ViewDescriptor.BindingType.HardText).Element;
	        }

	        // A null bound value yields the fixed error text instead of throwing.
	        return DataSource.GetValue(Descriptor, ViewDescriptor.BindingType.Text)?.ToString().Trim() ?? "(error retrieving value)";
	    }
	}
}
