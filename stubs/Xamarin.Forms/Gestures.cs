// Stand-in for Xamarin.Forms: gesture recognizers and ImageSource.
using System;

namespace Xamarin.Forms
{
    public interface IGestureRecognizer { }

    public class TapGestureRecognizer : Element, IGestureRecognizer
    {
        public event EventHandler Tapped;

        // ホストがタップを送る
        public void SendTapped(View sender) => Tapped?.Invoke(sender, EventArgs.Empty);
    }

    public class ImageSource
    {
        // 画像ファイル名 (描画はしない)
        public string File { get; private set; }

        public static ImageSource FromFile(string file) => new ImageSource { File = file };

        /// <summary>
        /// All strings become files here; Xamarin.Forms gives absolute non-file URIs a
        /// UriImageSource.
        /// </summary>
        public static implicit operator ImageSource(string source) => source == null ? null : FromFile(source);

        public override string ToString() => File;
    }
}
