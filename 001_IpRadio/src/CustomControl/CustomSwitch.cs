/*
 * Adds two bindable colours to the Xamarin.Forms Switch, one for the on state and one for the
 * thumb. Both default to Color.Default, and this class only stores them without drawing anything.
 */
using Xamarin.Forms;

namespace IpRadio.CustomControl
{
    // ON 色とつまみ色を指定できる Switch (Droid: MySwitchRenderer)
    public class CustomSwitch : Switch
    {
        /// <summary>
        /// nameof keeps each bindable property name equal to its CLR wrapper, which bindings and
        /// XAML rely on.
        /// </summary>
        public static readonly BindableProperty SwitchOnColorProperty =
            BindableProperty.Create(nameof(SwitchOnColor), typeof(Color), typeof(CustomSwitch), Color.Default);

        public static readonly BindableProperty SwitchThumbColorProperty =
            BindableProperty.Create(nameof(SwitchThumbColor), typeof(Color), typeof(CustomSwitch), Color.Default);

        public Color SwitchOnColor
        {
            get { return (Color)GetValue(SwitchOnColorProperty); }
            set { SetValue(SwitchOnColorProperty, value); }
        }

        public Color SwitchThumbColor
        {
            get { return (Color)GetValue(SwitchThumbColorProperty); }
            set { SetValue(SwitchThumbColorProperty, value); }
        }
    }
}
