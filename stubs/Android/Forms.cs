// Stand-in for Xamarin.Forms.Platform.Android, Forms.Init/FormsMaterial.Init and Xamarin.Essentials.Platform (the Android-only
// parts of Xamarin.Forms and Xamarin.Essentials). No drawing: renderers are not driven.
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : Activity
    {
        Xamarin.Forms.Application application;
        bool started, sleeping;
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        /// <summary>
        /// Only stores the application and makes it Current; Xamarin.Forms also builds the platform
        /// views for its MainPage here.
        /// </summary>
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            this.application = Xamarin.Forms.Application.Current = application;
        }

        // Xamarin.Forms のアプリへ開始・スリープ・再開を伝える
        protected override void OnResume()
        {
            base.OnResume();
            if (!started) { started = true; application?.SendStart(); }
            else if (sleeping) { sleeping = false; application?.SendResume(); }
        }

        protected override void OnPause()
        {
            base.OnPause();
            sleeping = true;
            application?.SendSleep();
        }
    }

    public class ElementChangedEventArgs<TElement> : System.EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class SwitchRenderer : Java.Lang.Object
    {
        public SwitchRenderer(Context context) { }
        public Xamarin.Forms.Switch Element { get; private set; }
        public global::Android.Widget.Switch Control { get; private set; }
        protected virtual void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Switch> e) { }
    }

    public static class ColorExtensions
    {
        static byte Byte(double v) => (byte)System.Math.Round(System.Math.Clamp(v, 0, 1) * 255);
        public static global::Android.Graphics.Color ToAndroid(this Xamarin.Forms.Color self) =>
            new global::Android.Graphics.Color(Byte(self.R), Byte(self.G), Byte(self.B), Byte(self.A));
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>
        /// Empty here, unlike Xamarin.Forms, which sets up the platform for the activity.
        /// </summary>
        public static void Init(Context activity, Bundle bundle) { }
    }

    public static class FormsMaterial
    {
        public static void Init(Context context, Bundle bundle) { }
    }
}

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle) { }
        public static Context AppContext => Application.Context;
    }
}
