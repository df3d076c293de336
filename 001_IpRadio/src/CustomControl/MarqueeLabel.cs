/*
 * Registers Speed and Pause as integer bindable properties defaulting to 0, with no CLR wrappers,
 * so code uses GetValue and SetValue.
 */
using Xamarin.Forms;

namespace IpRadio.CustomControl
{
    // 長い文字列を流して表示する Label
    public class MarqueeLabel : Label
    {
        public static readonly BindableProperty SpeedProperty =
            BindableProperty.Create("Speed", typeof(int), typeof(MarqueeLabel), 0);

        public static readonly BindableProperty PauseProperty =
            BindableProperty.Create("Pause", typeof(int), typeof(MarqueeLabel), 0);
    }
}
