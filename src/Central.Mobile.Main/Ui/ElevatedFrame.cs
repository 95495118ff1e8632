/*
 * Xamarin.Forms Frame that adds a bindable float Elevation property, defaulting to 4; this class
 * only stores the value and has no drawing logic of its own.
 */
using Xamarin.Forms;

namespace Central.Mobile.Main.Ui {
    public class ElevatedFrame : Frame {
        public float Elevation {
            get {
                return (float)GetValue(ElevationProperty);
            }
            set {
                SetValue(ElevationProperty, value);
            }
        }

        // Using a BindableProperty as the backing store for Elevation.
        public static BindableProperty ElevationProperty =
            BindableProperty.Create("Elevation", typeof(float), typeof(ElevatedFrame), 4f);
    }
}
