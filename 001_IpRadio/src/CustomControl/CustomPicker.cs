using Xamarin.Forms;

namespace IpRadio.CustomControl
{
    // 共通フォント用の Picker
    public class CustomPicker : Picker
    {
    }
}
