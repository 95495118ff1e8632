/*
 * Turns a numeric action id into a concrete form action; subclasses implement the four creation
 * methods and GetFromId dispatches to one of them using the constants 101 to 104.
 */
using Central.Mobile.Main.Ui.Form_Actions;

namespace Central.Mobile.Main.Ui
{
	public abstract class FormActionFactory
	{
		public const int ACTION_ID_TAKE_PHOTO = 101;
		public const int ACTION_ID_CHOOSE_PHOTO = 102;
		public const int ACTION_ID_ADD_BILLING = 103;
		public const int ACTION_ID_SET_BILLING_VIEW = 104;

		public abstract TakePhotoAction CreateTakePhotoAction();
		public abstract ChoosePhotoAction CreateChoosePhotoAction();
		public abstract AddBillingAction CreateAddBillingAction();
		public abstract SetBillingViewAction CreateSetBillingViewAction();

		/// <summary>
		/// Any id other than the four constants yields null, so callers must check the result.
		/// </summary>
		public FormAction GetFromId(int actionId)
		{
			switch(actionId)
			{
				case ACTION_ID_TAKE_PHOTO:
					return CreateTakePhotoAction();
				case ACTION_ID_CHOOSE_PHOTO:
					return CreateChoosePhotoAction();
				case ACTION_ID_ADD_BILLING:
					return CreateAddBillingAction();
				case ACTION_ID_SET_BILLING_VIEW:
					return CreateSetBillingViewAction();
			}
			return null;
		}
	}
}
