using Central.Mobile.Main.Ui.Form_Actions;

namespace Central.Mobile.Main.Ui
{
    // The form actions of a form page: they ask on the page, open forms over it and use the phone's camera and photo picker.
    public class PageFormActionFactory : FormActionFactory
    {
        public override TakePhotoAction CreateTakePhotoAction() => new MediaPickerTakePhotoAction();
        public override ChoosePhotoAction CreateChoosePhotoAction() => new MediaPickerChoosePhotoAction();
        public override AddBillingAction CreateAddBillingAction() => new PageAddBillingAction();
        public override SetBillingViewAction CreateSetBillingViewAction() => new SheetSetBillingViewAction();
    }
}
