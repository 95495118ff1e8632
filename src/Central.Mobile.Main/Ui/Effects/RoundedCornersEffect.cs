/*
 * Attached CornerRadius property that adds or removes a single rounded-corners routing effect on a
 * view as the value changes. The drawing comes from the platform effect resolved by the name
 * passed to the base constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui.Effects
{
    public class RoundedCornersEffect : RoutingEffect
    {
        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.CreateAttached("CornerRadius", typeof(int), typeof(RoundedCornersEffect), 0,
                propertyChanged: OnCornerRadiusChanged);

        public static int GetCornerRadius(BindableObject view)
        {
            return (int)view.GetValue(CornerRadiusProperty);
        }

        public static void SetCornerRadius(BindableObject view, int value)
        {
            view.SetValue(CornerRadiusProperty, value);
        }

        private static void OnCornerRadiusChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Bindables that are not Views have no Effects collection and are ignored.
            View control = bindable as View;
            if (control == null)
                return;

            int cornerRadius = (int)newValue;

            var existing = control.Effects.OfType<RoundedCornersEffect>().FirstOrDefault();

            // Only crossings of zero matter: 0 to 8 adds the effect, 8 to 12 keeps the existing
            // one, and 12 to 0 removes it. Negative values change nothing.
            if (cornerRadius > 0 && existing == null)
            {
                control.Effects.Add(new RoundedCornersEffect());
            }

            if (cornerRadius == 0 && existing != null)
            {
                control.Effects.Remove(existing);
            }
        }

        public RoundedCornersEffect() : base("Central.Mobile.Main.Ui.Effects.RoundedCornersEffect")
        { }
    }
}
