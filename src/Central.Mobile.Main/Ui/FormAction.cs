/*
 * Base for form actions: subclasses say whether they run in the background and implement Execute,
 * which ExecuteTask calls.
 */
namespace Central.Mobile.Main.Ui
{
	public abstract class FormAction
	{
		public static int ANDROID_RETURNVALUE_ACTION_FLAG = 1 << 14; 

		public abstract bool IsBackgroundTask();

		protected abstract void Execute(IViewElementContext context);

		public void ExecuteTask(IViewElementContext context)
		{
			Execute(context);
		}

		public abstract string GetDisplayText();

		public virtual bool IsAvailable()
		{
			return true;
		}
	}
}
