// Stand-in for Xamarin.Forms: ResourceDictionary, Style and Setter.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Xamarin.Forms
{
    public class ResourceDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// No merged dictionaries here; lookups see only values added directly.
        /// </summary>
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key]
        {
            get { return values.TryGetValue(key, out object value) ? value : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary."); }
            set { values[key] = value; }
        }

        public void Add(string key, object value) => values.Add(key, value);
        public bool TryGetValue(string key, out object value) => values.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => values.GetEnumerator();
    }

    public class Setter
    {
        public BindableProperty Property { get; set; }
        public object Value { get; set; }
    }

    public class Style
    {
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; private set; }
        public IList<Setter> Setters { get; } = new List<Setter>();
    }
}
