// Stand-in for Xamarin.Forms: value types (Color, Thickness, LayoutOptions, GridLength) and enums.
using System;
using System.Globalization;

namespace Xamarin.Forms
{
    public struct Color
    {
        public double R { get; private set; }
        public double G { get; private set; }
        public double B { get; private set; }
        public double A { get; private set; }

        public Color(double r, double g, double b) : this(r, g, b, 1) { }

        public Color(double r, double g, double b, double a)
        {
            R = Math.Clamp(r, 0, 1);
            G = Math.Clamp(g, 0, 1);
            B = Math.Clamp(b, 0, 1);
            A = Math.Clamp(a, 0, 1);
        }

        public static Color Default { get; } = new Color { R = -1, G = -1, B = -1, A = -1 };
        public static Color Transparent { get; } = new Color(1, 1, 1, 0);
        public static Color White { get; } = new Color(1, 1, 1);
        public static Color Black { get; } = new Color(0, 0, 0);

        public static Color FromRgb(int r, int g, int b) => FromRgba(r / 255.0, g / 255.0, b / 255.0, 1);
        public static Color FromRgba(double r, double g, double b, double a) => new Color(r, g, b, a);

        // #RGB, #ARGB, #RRGGBB, #AARRGGBB
        public static Color FromHex(string hex)
        {
            // Xamarin.Forms returns Color.Default for lengths other than 3, 4, 6 or 8 digits,
            // while here empty input throws and lengths such as 2 or 5 parse into a colour.
            hex = hex.TrimStart('#');
            if (hex.Length <= 4) hex = string.Concat(Array.ConvertAll(hex.ToCharArray(), c => new string(c, 2)));
            uint v = uint.Parse(hex, NumberStyles.HexNumber);
            double a = hex.Length == 8 ? (v >> 24) / 255.0 : 1;
            return new Color(((v >> 16) & 0xff) / 255.0, ((v >> 8) & 0xff) / 255.0, (v & 0xff) / 255.0, a);
        }

        /// <summary>
        /// Gives #AARRGGBB here; the Xamarin.Forms ToString gives a bracketed list of A, R, G, B,
        /// hue, saturation and luminosity.
        /// </summary>
        public override string ToString() => this.Equals(Default) ? "Default" : $"#{(int)(A * 255):X2}{(int)(R * 255):X2}{(int)(G * 255):X2}{(int)(B * 255):X2}";
    }

    public struct Thickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }

        public static implicit operator Thickness(double uniformSize) => new Thickness(uniformSize);
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands) { Alignment = alignment; Expands = expands; }
        public LayoutAlignment Alignment { get; private set; }
        public bool Expands { get; private set; }

        public static readonly LayoutOptions Start = new LayoutOptions(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new LayoutOptions(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new LayoutOptions(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new LayoutOptions(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
    }

    public enum StackOrientation { Vertical, Horizontal }
    public enum ScrollOrientation { Vertical, Horizontal, Both }
    public enum ScrollBarVisibility { Default, Always, Never }
    public enum LineBreakMode { NoWrap, WordWrap, TailTruncation }
    public enum TextAlignment { Start, Center, End }
    public enum FontAttributes { None, Bold }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum NamedSize { Default, Micro, Large }

    public sealed class Keyboard
    {
        public static Keyboard Default { get; } = new Keyboard();
        public static Keyboard Url { get; } = new Keyboard();
        public static Keyboard Numeric { get; } = new Keyboard();
    }
}
