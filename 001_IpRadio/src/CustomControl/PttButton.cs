/*
 * An Image that raises Pressed, Released or Canceled when the matching Send method is called. Each
 * Send does nothing when no handler is attached, and DisableScroll is a bool bindable property
 * defaulting to false.
 */
using System;
using Xamarin.Forms;

namespace IpRadio.CustomControl
{
    // 押下/解放/キャンセルを通知する画像ボタン (タッチはプラットフォームのレンダラが Send* で渡す)
    public class PttButton : Image
    {
        public static readonly BindableProperty DisableScrollProperty =
            BindableProperty.Create("DisableScroll", typeof(bool), typeof(PttButton), false);

        public event EventHandler Pressed;
        public event EventHandler Released;
        public event EventHandler Canceled;

        public void SendPressed() { Pressed?.Invoke(this, EventArgs.Empty); }
        public void SendReleased() { Released?.Invoke(this, EventArgs.Empty); }
        public void SendCanceled() { Canceled?.Invoke(this, EventArgs.Empty); }
    }
}
