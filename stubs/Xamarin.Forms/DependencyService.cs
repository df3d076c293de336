// Stand-in for Xamarin.Forms.DependencyService: [assembly: Dependency(typeof(X))] and Register, one shared instance per type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
        public Type Implementor { get; private set; }
    }

    public static class DependencyService
    {
        static readonly object sync = new object();
        static readonly Dictionary<Type, Type> registered = new Dictionary<Type, Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static T Get<T>() where T : class
        {
            lock (sync)
            {
                Type impl = Find(typeof(T));
                if (impl == null && Scan()) impl = Find(typeof(T));
                if (impl == null) return null;
                if (!instances.TryGetValue(impl, out object instance))
                {
                    instances[impl] = instance = Activator.CreateInstance(impl, true);
                }
                return (T)instance;
            }
        }

        public static void Register<T>() where T : class => Register(typeof(T), typeof(T));
        public static void Register<T, TImpl>() where T : class where TImpl : class, T => Register(typeof(T), typeof(TImpl));

        static void Register(Type type, Type impl)
        {
            lock (sync) registered[type] = impl;
        }

        static Type Find(Type type)
        {
            if (registered.TryGetValue(type, out Type impl)) return impl;
            return registered.Values.FirstOrDefault(t => type.IsAssignableFrom(t));
        }

        // 読み込み済みで未走査のアセンブリから Dependency 属性を集める
        static bool Scan()
        {
            bool found = false;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly)) continue;
                foreach (DependencyAttribute attribute in assembly.GetCustomAttributes(typeof(DependencyAttribute), false))
                {
                    registered[attribute.Implementor] = attribute.Implementor;
                    found = true;
                }
            }
            return found;
        }
    }
}
