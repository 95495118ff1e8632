namespace Central.Mobile.Main.Ui
{
	public interface IViewElementContext
	{
		void InvalidateAndRefresh();
		void ShowNewViewElement(ViewElementBehaviour behaviour);
		void InvalidateViewElementBehaviour(ViewElementBehaviour behaviour);
	}
}
