using Xamarin.Forms;

namespace IpRadio.CustomControl
{
    // 共通フォント用の Label
    public class CustomLabel : Label
    {
    }
}
