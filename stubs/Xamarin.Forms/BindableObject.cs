// Stand-in for Xamarin.Forms: BindableObject, BindableProperty and one-way bindings by property path.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Xamarin.Forms
{
    public sealed class BindableProperty
    {
        public delegate void BindingPropertyChangedDelegate(BindableObject bindable, object oldValue, object newValue);

        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        internal BindingPropertyChangedDelegate PropertyChanged;

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingPropertyChangedDelegate propertyChanged = null)
        {
            if (defaultValue == null && returnType.IsValueType)
            {
                defaultValue = Activator.CreateInstance(returnType);
            }
            return new BindableProperty { PropertyName = propertyName, ReturnType = returnType, DeclaringType = declaringType, DefaultValue = defaultValue, PropertyChanged = propertyChanged };
        }

        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue = null, BindingPropertyChangedDelegate propertyChanged = null)
        {
            return Create(propertyName, returnType, declaringType, defaultValue, propertyChanged);
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, string> bindings = new Dictionary<BindableProperty, string>();
        object bindingContext;

        public event PropertyChangedEventHandler PropertyChanged;

        public object BindingContext
        {
            get { return bindingContext; }
            set
            {
                if (bindingContext == value) return;
                bindingContext = value;
                foreach (var binding in new List<KeyValuePair<BindableProperty, string>>(bindings))
                {
                    ApplyBinding(binding.Key, binding.Value);
                }
                OnBindingContextChanged();
            }
        }

        protected virtual void OnBindingContextChanged() { }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public object GetValue(BindableProperty property)
        {
            lock (values)
            {
                return values.TryGetValue(property, out object value) ? value : property.DefaultValue;
            }
        }

        public void SetValue(BindableProperty property, object value)
        {
            // Only primitive target types are converted; any other value is stored as given, where
            // Xamarin.Forms refuses a value it cannot convert.
            if (value != null && !property.ReturnType.IsInstanceOfType(value) && value is IConvertible && property.ReturnType.IsPrimitive)
            {
                value = Convert.ChangeType(value, property.ReturnType);
            }
            object old;
            lock (values)
            {
                old = GetValue(property);
                values[property] = value;
            }
            if (Equals(old, value)) return;
            property.PropertyChanged?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
        }

        internal void SetBinding(BindableProperty property, string path)
        {
            bindings[property] = path;
            ApplyBinding(property, path);
        }

        /// <summary>
        /// Reads the path once, property by property ("A.B" reads A, then B on its value), with any
        /// missing name or null step giving null; unlike Xamarin.Forms, later PropertyChanged
        /// events of the source never update the target, and a null BindingContext leaves the
        /// target unchanged.
        /// </summary>
        void ApplyBinding(BindableProperty property, string path)
        {
            object value = bindingContext;
            foreach (string name in path.Split('.'))
            {
                value = value?.GetType().GetProperty(name)?.GetValue(value);
            }
            if (bindingContext != null) SetValue(property, value is string s && property.ReturnType == typeof(ImageSource) ? (ImageSource)s : value);
        }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path)
        {
            self.SetBinding(targetProperty, path);
        }
    }
}
