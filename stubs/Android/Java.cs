// Stand-in for Mono.Android's Java.Lang and Android.Runtime: the Java side is plain .NET objects.
using System;

namespace Java.Lang
{
    public class Object : Android.Runtime.IJavaObject, IDisposable
    {
        /// <summary>
        /// Name here is the .NET full type name, such as Android.Media.AudioManager, where
        /// Mono.Android gives the Java class name.
        /// </summary>
        public Class Class => new Class(GetType().FullName);
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Class
    {
        public Class(string name) { Name = name; }
        public string Name { get; }
    }

    public class Exception : System.Exception
    {
        public Exception(string message = null) : base(message) { }
    }

    public class IllegalStateException : Exception
    {
        public IllegalStateException(string message = null) : base(message) { }
    }

    public interface ICharSequence { }

    public class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => value;
    }
}

namespace Android.Runtime
{
    public interface IJavaObject { }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class Extensions
    {
        public static TResult JavaCast<TResult>(this IJavaObject instance) where TResult : class, IJavaObject => (TResult)instance;
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}
