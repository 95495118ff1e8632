/*
 * UI element generic over its controller type, bound to a view descriptor, a data source and a
 * behaviour. It gives its data as a name/value pair when CanGetData allows, offers full and
 * partial invalidation plus Refresh, and reacts to becoming visible and to value changes. Clicks
 * go through HasClickEvent, an asynchronous PreClick that takes the controller and returns a bool,
 * and PostClick.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Central.Mobile.Main.Ui
{
    public interface IViewElement<TController>
    {
        TController Controller { get; }
        bool DoesExist { get; }
        bool IsVisible { get; }

        bool CanGetData();
        KeyValuePair<string, object> GetData();

        void FullInvalidate();
        void Invalidate();
        void Refresh();
        void SetDescriptor(ViewDescriptor viewDescriptor);
        ViewDescriptor GetDescriptor();

        void SetDataSource(IDataSource dataSource);
        void OnVisible();

        bool HasClickEvent();
        Task<bool> PreClick(TController controller);
        void PostClick();
        ViewElementBehaviour GetBehaviour();
        void SetBehaviour(ViewElementBehaviour behaviour);
        void OnValueChanged();
    }
}
