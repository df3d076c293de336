// Stand-in for Xamarin.Forms: Element, VisualElement and View (tree, names, resources, sizes; no drawing).
using System;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    public abstract class Element : BindableObject
    {
        Element parent;
        Dictionary<string, object> names;
        readonly Dictionary<BindableProperty, string> dynamicResources = new Dictionary<BindableProperty, string>();

        public string StyleId { get; set; }

        public Element Parent
        {
            get { return parent; }
            set
            {
                parent = value;
                foreach (var res in dynamicResources) ApplyDynamicResource(res.Key, res.Value);
                if (value != null && BindingContext == null && value.BindingContext != null) BindingContext = value.BindingContext;
            }
        }

        // 子要素 (ホストが画面をたどるのに使う)
        public virtual IEnumerable<Element> LogicalChildren => Array.Empty<Element>();

        protected override void OnBindingContextChanged()
        {
            foreach (var child in LogicalChildren) child.BindingContext = BindingContext;
        }

        internal void SetChild(Element child)
        {
            if (child == null) return;
            child.Parent = this;
        }

        internal void RegisterName(string name, object scopedElement)
        {
            names ??= new Dictionary<string, object>();
            names[name] = scopedElement;
        }

        public T FindByName<T>(string name)
        {
            for (Element e = this; e != null; e = e.parent)
            {
                if (e.names != null) return e.names.TryGetValue(name, out object value) ? (T)value : default(T);
            }
            return default(T);
        }

        /// <summary>
        /// The value is applied now and again whenever Parent is set; unlike Xamarin.Forms, later
        /// changes to a resource dictionary are not picked up.
        /// </summary>
        public void SetDynamicResource(BindableProperty property, string key)
        {
            dynamicResources[property] = key;
            ApplyDynamicResource(property, key);
        }

        void ApplyDynamicResource(BindableProperty property, string key)
        {
            if (TryFindResource(key, out object value)) SetValue(property, value);
        }

        internal bool TryFindResource(string key, out object value)
        {
            for (Element e = this; e != null; e = e.parent)
            {
                var resources = (e as VisualElement)?.resources ?? (e as Application)?.resources;
                if (resources != null && resources.TryGetValue(key, out value)) return true;
            }
            value = null;
            return Application.Current?.resources != null && Application.Current.resources.TryGetValue(key, out value);
        }
    }

    public interface IVisual { }

    public static class VisualMarker
    {
        class Marker : IVisual { }
        public static IVisual Default { get; } = new Marker();
        public static IVisual Material { get; } = new Marker();
    }

    public class FocusEventArgs : EventArgs
    {
        public FocusEventArgs(VisualElement visualElement, bool isFocused) { VisualElement = visualElement; IsFocused = isFocused; }
        public VisualElement VisualElement { get; private set; }
        public bool IsFocused { get; private set; }
    }

    public class VisualElement : Element
    {
        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.Create(nameof(BackgroundColor), typeof(Color), typeof(VisualElement), Color.Default);
        internal ResourceDictionary resources;

        public Color BackgroundColor { get { return (Color)GetValue(BackgroundColorProperty); } set { SetValue(BackgroundColorProperty, value); } }
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double Width { get; private set; } = -1;
        public double Height { get; private set; } = -1;
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public double Scale { get; set; } = 1;
        public bool InputTransparent { get; set; }
        public bool IsTabStop { get; set; } = true;
        public IVisual Visual { get; set; } = VisualMarker.Default;
        public ResourceDictionary Resources { get { return resources ??= new ResourceDictionary(); } set { resources = value; } }

        public event EventHandler SizeChanged;
        public event EventHandler<FocusEventArgs> Focused;

        // ホストが要素にフォーカスを当てる
        public bool Focus()
        {
            // Always raises Focused and returns true here; Xamarin.Forms asks the platform and can
            // return false.
            Focused?.Invoke(this, new FocusEventArgs(this, true));
            return true;
        }

        internal void SetSize(double width, double height)
        {
            bool changed = width != Width || height != Height;
            Width = width;
            Height = height;
            OnSizeAllocated(width, height);
            if (changed) SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnSizeAllocated(double width, double height) { }
    }

    public class View : VisualElement
    {
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public Thickness Margin { get; set; }
    }
}
