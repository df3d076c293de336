// Stand-in for Xamarin.Forms: controls (values and events; the host drives input through the Send* methods and setters).
using System;
using System.Collections;

namespace Xamarin.Forms
{
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Label), Color.Default);

        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public Color TextColor { get { return (Color)GetValue(TextColorProperty); } set { SetValue(TextColorProperty, value); } }
        /// <summary>
        /// A plain property here, not bindable as in Xamarin.Forms: setting it raises no
        /// PropertyChanged and SetBinding cannot target it; the same holds for the other plain
        /// properties in these controls.
        /// </summary>
        public double FontSize { get; set; } = 14;
        public FontAttributes FontAttributes { get; set; }
        public LineBreakMode LineBreakMode { get; set; } = LineBreakMode.WordWrap;
        public TextAlignment HorizontalTextAlignment { get; set; }
    }

    public class Image : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(Image));

        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public Aspect Aspect { get; set; }
    }

    public class ImageButton : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(ImageButton));
        public static readonly BindableProperty BorderColorProperty = BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(ImageButton), Color.Default);
        public static readonly BindableProperty BorderWidthProperty = BindableProperty.Create(nameof(BorderWidth), typeof(double), typeof(ImageButton), -1d);

        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public Color BorderColor { get { return (Color)GetValue(BorderColorProperty); } set { SetValue(BorderColorProperty, value); } }
        public double BorderWidth { get { return (double)GetValue(BorderWidthProperty); } set { SetValue(BorderWidthProperty, value); } }
        public Aspect Aspect { get; set; }
        public bool IsPressed { get; private set; }

        public event EventHandler Clicked;
        public event EventHandler Pressed;
        public event EventHandler Released;

        // ホストが押す・離す・クリックする
        public void SendPressed() { IsPressed = true; Pressed?.Invoke(this, EventArgs.Empty); }
        public void SendReleased() { IsPressed = false; Released?.Invoke(this, EventArgs.Empty); }
        public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Text, colours and sizes of this Button are plain properties, so none of them can be bound or
    /// raise PropertyChanged, unlike Xamarin.Forms.
    /// </summary>
    public class Button : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; } = Color.Default;
        public Color BorderColor { get; set; } = Color.Default;
        public double BorderWidth { get; set; } = -1;
        public int CornerRadius { get; set; } = -1;

        public event EventHandler Clicked;

        public void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string OldTextValue { get; private set; }
        public string NewTextValue { get; private set; }
    }

    public class Entry : View
    {
        string text;

        public string Text
        {
            get { return text; }
            set
            {
                string old = text;
                text = value;
                if (old != value) TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }
        public string Placeholder { get; set; }
        public Color PlaceholderColor { get; set; } = Color.Default;
        public Color TextColor { get; set; } = Color.Default;
        public int MaxLength { get; set; } = int.MaxValue;
        public Keyboard Keyboard { get; set; } = Keyboard.Default;
        public bool IsPassword { get; set; }

        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler Completed;

        public void SendCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public class ActivityIndicator : View
    {
        public Color Color { get; set; } = Color.Default;
        public bool IsRunning { get; set; }
    }

    public class BoxView : View
    {
        public Color Color { get; set; } = Color.Default;
    }

    public class Picker : View
    {
        IList itemsSource;
        int selectedIndex = -1;
        object selectedItem;

        public string Title { get; set; }
        public Color TitleColor { get; set; } = Color.Default;
        public Color TextColor { get; set; } = Color.Default;

        public IList ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                SelectedIndex = selectedIndex < (value?.Count ?? 0) ? selectedIndex : -1;
            }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                selectedItem = value >= 0 && value < (itemsSource?.Count ?? 0) ? itemsSource[value] : null;
                if (selectedIndex == value) return;
                selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get { return selectedItem; }
            set { SelectedIndex = itemsSource?.IndexOf(value) ?? -1; }
        }

        public event EventHandler SelectedIndexChanged;
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value) { Value = value; }
        public bool Value { get; private set; }
    }

    public class Switch : View
    {
        bool isToggled;

        public bool IsToggled
        {
            get { return isToggled; }
            set
            {
                if (isToggled == value) return;
                isToggled = value;
                Toggled?.Invoke(this, new ToggledEventArgs(value));
            }
        }

        public event EventHandler<ToggledEventArgs> Toggled;
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(double oldValue, double newValue) { OldValue = oldValue; NewValue = newValue; }
        public double OldValue { get; private set; }
        public double NewValue { get; private set; }
    }

    public class Slider : View
    {
        double value;

        /// <summary>
        /// Changing Minimum or Maximum here neither checks their order nor moves Value into the new
        /// range as Xamarin.Forms does; if Minimum exceeds Maximum, the next Value set throws from
        /// Math.Clamp.
        /// </summary>
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;

        public double Value
        {
            get { return value; }
            set
            {
                double old = this.value;
                this.value = Math.Clamp(value, Minimum, Maximum);
                if (old != this.value) ValueChanged?.Invoke(this, new ValueChangedEventArgs(old, this.value));
            }
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;
        public event EventHandler DragCompleted;

        public void SendDragCompleted() => DragCompleted?.Invoke(this, EventArgs.Empty);
    }

    // Android のレンダラー登録 (ここでは記録だけ)
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target) { Handler = handler; Target = target; }
        public Type Handler { get; private set; }
        public Type Target { get; private set; }
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public static class Page
    {
        public static readonly BindableProperty UseSafeAreaProperty = BindableProperty.CreateAttached("UseSafeArea", typeof(bool), typeof(Page), false);
    }
}
