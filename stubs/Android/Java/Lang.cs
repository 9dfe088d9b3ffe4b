// Stand-in for Mono.Android's Java.Lang, Java.IO, Java.Net and Java.Interop types: plain managed
// objects, since there is no Java VM on this device.
using System;
using System.Collections.Generic;

namespace Java.Lang
{
    /// <summary>
    /// Base of every bound Java object. Here it is a plain managed object with a Class.
    /// </summary>
    public class Object : IDisposable, Android.Runtime.IJavaObject
    {
        public Object()
        {
        }

        /// <summary>
        /// The Java class of this object, named as Xamarin names managed peers.
        /// </summary>
        public Class Class
        {
            get { return Class.ForType(GetType()); }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public static implicit operator Object(int value) { return new Boxed(value); }
        public static implicit operator Object(string value) { return value == null ? null : new String(value); }
        public static explicit operator int(Object value) { return Convert.ToInt32(((Boxed)value).Value); }
    }

    /// <summary>
    /// A Java box of a number or boolean (Integer, Long, Float, Double, Boolean).
    /// </summary>
    public sealed class Boxed : Object
    {
        internal Boxed(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }

        public override string ToString()
        {
            return Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            return obj is Boxed && Equals(((Boxed)obj).Value, Value);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }

    /// <summary>
    /// A Java class: its name and the loader that resolves it.
    /// </summary>
    public class Class : Object
    {
        static readonly Dictionary<Type, Class> __classes = new Dictionary<Type, Class>();
        readonly Type _type;

        Class(Type type)
        {
            _type = type;
        }

        public static Class ForType(Type type)
        {
            lock (__classes)
            {
                Class result;
                if (!__classes.TryGetValue(type, out result))
                {
                    result = __classes[type] = new Class(type);
                }
                return result;
            }
        }

        /// <summary>
        /// Lower-cased namespace and the type's name, as Xamarin names the Java peers of managed
        /// types.
        /// </summary>
        public string Name
        {
            get { return (_type.Namespace ?? string.Empty).ToLowerInvariant() + "." + _type.Name.Split('`')[0]; }
        }

        public ClassLoader ClassLoader
        {
            get { return ClassLoader.ForAssembly(_type.Assembly); }
        }

        public override string ToString()
        {
            return "class " + Name;
        }
    }

    /// <summary>
    /// Resolves class names written into parcels; one for each installed assembly.
    /// </summary>
    public class ClassLoader : Object
    {
        static readonly Dictionary<System.Reflection.Assembly, ClassLoader> __loaders = new Dictionary<System.Reflection.Assembly, ClassLoader>();
        readonly System.Reflection.Assembly _assembly;

        ClassLoader(System.Reflection.Assembly assembly)
        {
            _assembly = assembly;
        }

        public static ClassLoader ForAssembly(System.Reflection.Assembly assembly)
        {
            lock (__loaders)
            {
                ClassLoader result;
                if (!__loaders.TryGetValue(assembly, out result))
                {
                    result = __loaders[assembly] = new ClassLoader(assembly);
                }
                return result;
            }
        }

        /// <summary>
        /// Finds a type by its full managed name in this loader's assembly, then in every loaded one.
        /// </summary>
        public Type LoadType(string name)
        {
            var type = _assembly.GetType(name);
            if (type == null)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(name);
                    if (type != null)
                    {
                        break;
                    }
                }
            }
            if (type == null)
            {
                throw new ClassNotFoundException(name);
            }
            return type;
        }
    }

    public interface ICharSequence : IEnumerable<char>
    {
    }

    /// <summary>
    /// A Java string: wraps a managed string.
    /// </summary>
    public sealed class String : Object, ICharSequence
    {
        readonly string _value;

        public String(string value)
        {
            _value = value ?? string.Empty;
        }

        public IEnumerator<char> GetEnumerator()
        {
            return _value.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _value.GetEnumerator();
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class Throwable : System.Exception
    {
        public Throwable(string message) : base(message)
        {
        }

        public void PrintStackTrace()
        {
            Console.Error.WriteLine(ToString());
        }
    }

    public class Exception : Throwable
    {
        public Exception(string message) : base(message)
        {
        }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message)
        {
        }
    }

    public class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message)
        {
        }
    }

    public class ClassNotFoundException : Exception
    {
        public ClassNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Java.IO
{
    /// <summary>
    /// A file path.
    /// </summary>
    public class File : Java.Lang.Object
    {
        readonly string _path;

        public File(string path)
        {
            _path = path;
        }

        public string AbsolutePath
        {
            get { return System.IO.Path.GetFullPath(_path); }
        }

        public override string ToString()
        {
            return _path;
        }
    }

    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An open file, as handed out by AssetFileDescriptor.
    /// </summary>
    public class FileDescriptor : Java.Lang.Object
    {
        public FileDescriptor(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}

namespace Java.Net
{
    public class UnknownHostException : Java.IO.IOException
    {
        public UnknownHostException(string message) : base(message)
        {
        }
    }
}

namespace Java.Interop
{
    /// <summary>
    /// Marks the static method whose result Android reads as the named Java field (a parcel's CREATOR).
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportFieldAttribute : Attribute
    {
        public ExportFieldAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}

namespace Android.Runtime
{
    public interface IJavaObject : IDisposable
    {
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
