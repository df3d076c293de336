/*
 * Tints the native Android switch behind a CustomSwitch according to its state. When an element
 * attaches, OnElementChanged works out the checked track color from SwitchOnColor, paints the
 * track and thumb for the current state and subscribes OnCheckedChange. OnCheckedChange repaints
 * on each toggle and writes the state back to the element, and Dispose removes the subscription.
 * Checked uses the on color, while unchecked uses a fixed track color and offThumbColor.
 */
using Android.Graphics;
using Android.Widget;
using IpRadio;
using IpRadio.CustomControl;
using IpRadio.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CustomSwitch), typeof(MySwitchRenderer))]
namespace IpRadio.Droid
{
    public class MySwitchRenderer : Xamarin.Forms.Platform.Android.SwitchRenderer
    {
        CustomSwitch? view;
        Xamarin.Forms.Color onTrackColor;
        Xamarin.Forms.Color offThumbColor = new Xamarin.Forms.Color(236, 236, 236);

        public MySwitchRenderer(Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Switch> e)
        {
            base.OnElementChanged(e);

            // Setup runs only when a new element attaches, not on detach or when one element
            // replaces another.
            if (e.OldElement != null || e.NewElement == null) return;

            view = Element as CustomSwitch;

            // Color.Default reports -1 in every channel, so this branch means SwitchOnColor was
            // set. For example, an on color of FromRgb(1, 0, 0) gives a track of FromRgba(1, 0, 0,
            // 0.3).
            if (view!.SwitchOnColor.R != -1 || view.SwitchOnColor.G != -1 || view.SwitchOnColor.B != -1)
            {
                onTrackColor = Xamarin.Forms.Color.FromRgba(view.SwitchOnColor.R, view.SwitchOnColor.G, view.SwitchOnColor.B, 0.3);
            }
            else
            {
                // An unset on color is replaced with black on the element itself, so the later
                // thumb tint has a real color to use.
                view.SwitchOnColor = Xamarin.Forms.Color.Black;
                onTrackColor = Xamarin.Forms.Color.FromRgba(0, 0, 0, 0.3);
            }

            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.JellyBean && Control != null)
            {
                if (Control.Checked)
                {
                    // Src mode paints the whole track in the color, while Multiply tints the thumb
                    // and keeps its shading.
                    Control.TrackDrawable.SetColorFilter(new PorterDuffColorFilter(onTrackColor.ToAndroid(), PorterDuff.Mode.Src));
                    Control.ThumbDrawable.SetColorFilter(new PorterDuffColorFilter(view.SwitchOnColor.ToAndroid(), PorterDuff.Mode.Multiply)); ;
                }
                else
                {
                    Control.TrackDrawable.SetColorFilter(new PorterDuffColorFilter(Android.Graphics.Color.ParseColor("#b9b9b9"), PorterDuff.Mode.Src));
                    Control.ThumbDrawable.SetColorFilter(new PorterDuffColorFilter(offThumbColor.ToAndroid(), PorterDuff.Mode.Multiply));
                }
                // The handler is subscribed only inside this branch, so with a null Control no
                // later repaint or write-back happens.
                Control.CheckedChange += OnCheckedChange;
            }
        }

        void UpdateSwitchThumbImage(CustomSwitch view)
        {
            Control.ThumbDrawable.SetColorFilter(new PorterDuffColorFilter(view.SwitchThumbColor.ToAndroid(), PorterDuff.Mode.Multiply));
        }

        void OnCheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (Control.Checked)
            {
                Control.TrackDrawable.SetColorFilter(new PorterDuffColorFilter(onTrackColor.ToAndroid(), PorterDuff.Mode.Src));
                Control.ThumbDrawable.SetColorFilter(new PorterDuffColorFilter(view.SwitchOnColor.ToAndroid(), PorterDuff.Mode.Multiply)); ;
            }
            else
            {
                Control.TrackDrawable.SetColorFilter(new PorterDuffColorFilter(Android.Graphics.Color.ParseColor("#b9b9b9"), PorterDuff.Mode.Src));
                Control.ThumbDrawable.SetColorFilter(new PorterDuffColorFilter(offThumbColor.ToAndroid(), PorterDuff.Mode.Multiply));
            }
            // Copies the native state to IsToggled after repainting, keeping the Forms element in
            // step with user taps.
            Element.IsToggled = Control.Checked;
        }

        protected override void Dispose(bool disposing)
        {
            Control.CheckedChange -= OnCheckedChange;
            base.Dispose(disposing);
        }
    }
}
