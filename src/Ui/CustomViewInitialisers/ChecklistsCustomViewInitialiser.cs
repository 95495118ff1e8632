using Central.Mobile.Main.Ui.Checklists;

namespace Central.Mobile.Main.Ui.CustomViewInitialisers
{
}
