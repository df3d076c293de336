/*
 * Adds a TintColor bindable property, defaulting to Color.Default, to Image; the class stores the
 * colour and draws nothing itself.
 */
using Xamarin.Forms;

namespace IpRadio.CustomControl
{
    // 着色できる Image (描画はプラットフォームのレンダラが行う)
    public class TintImage : Image
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(TintImage), Color.Default);

        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }
    }
}
