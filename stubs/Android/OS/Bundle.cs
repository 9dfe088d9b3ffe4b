// Stand-in for Android.OS's Bundle and Parcel: values written to a parcel and read back the way
// Android marshals them, running the app's own parcelables and their CREATOR methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android.OS
{
    [Flags]
    public enum ParcelableWriteFlags
    {
        None = 0
    }

    public interface IParcelable : Android.Runtime.IJavaObject
    {
        int DescribeContents();
        void WriteToParcel(Parcel dest, ParcelableWriteFlags flags);
    }

    public interface IParcelableCreator : Android.Runtime.IJavaObject
    {
        Java.Lang.Object CreateFromParcel(Parcel source);
        Java.Lang.Object[] NewArray(int size);
    }

    /// <summary>
    /// A flat container of values, read back in the order they were written.
    /// </summary>
    public sealed class Parcel : Java.Lang.Object
    {
        /// <summary>
        /// Android's Parcel is a byte buffer; here each write appends one boxed value and the
        /// position counts values, not bytes, so reading a slot as the wrong type throws an
        /// InvalidCastException instead of reinterpreting bytes.
        /// </summary>
        readonly List<object> _values = new List<object>();
        int _position;

        public static Parcel Obtain()
        {
            return new Parcel();
        }

        public void SetDataPosition(int position)
        {
            _position = position;
        }

        object Read()
        {
            // Android gives zero or null when a read runs past the end of a parcel; this stub
            // throws instead.
            if (_position >= _values.Count)
            {
                throw new Java.Lang.RuntimeException("Parcel read past its end");
            }
            return _values[_position++];
        }

        public void WriteString(string value)
        {
            _values.Add(value);
        }

        public string ReadString()
        {
            return (string)Read();
        }

        public void WriteInt(int value)
        {
            _values.Add(value);
        }

        public int ReadInt()
        {
            return (int)Read();
        }

        public void WriteLong(long value)
        {
            _values.Add(value);
        }

        public long ReadLong()
        {
            return (long)Read();
        }

        public void WriteFloat(float value)
        {
            _values.Add(value);
        }

        public float ReadFloat()
        {
            return (float)Read();
        }

        public void WriteParcelable(IParcelable value, ParcelableWriteFlags flags)
        {
            if (value == null)
            {
                _values.Add(null);
                return;
            }
            _values.Add(value.GetType().FullName);
            value.WriteToParcel(this, flags);
        }

        /// <summary>
        /// Reads the class name, finds its CREATOR and has it build the object from this parcel.
        /// </summary>
        public Java.Lang.Object ReadParcelable(Java.Lang.ClassLoader loader)
        {
            var name = (string)Read();
            if (name == null)
            {
                return null;
            }
            var type = (loader ?? Java.Lang.ClassLoader.ForAssembly(typeof(Parcel).Assembly)).LoadType(name);
            return FindCreator(type).CreateFromParcel(this);
        }

        public void WriteParcelableArray(IParcelable[] value, ParcelableWriteFlags flags)
        {
            if (value == null)
            {
                _values.Add(-1);
                return;
            }
            _values.Add(value.Length);
            foreach (var item in value)
            {
                WriteParcelable(item, flags);
            }
        }

        public IParcelable[] ReadParcelableArray(Java.Lang.ClassLoader loader)
        {
            var count = (int)Read();
            if (count < 0)
            {
                return null;
            }
            var result = new IParcelable[count];
            for (var i = 0; i < count; i++)
            {
                result[i] = (IParcelable)ReadParcelable(loader);
            }
            return result;
        }

        /// <summary>
        /// The creator a parcelable type exports as its CREATOR field.
        /// </summary>
        internal static IParcelableCreator FindCreator(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                foreach (var method in current.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    var export = method.GetCustomAttribute<Java.Interop.ExportFieldAttribute>();
                    if (export != null && export.Name == "CREATOR" && method.GetParameters().Length == 0)
                    {
                        return (IParcelableCreator)method.Invoke(null, null);
                    }
                }
            }
            throw new Java.Lang.RuntimeException("BadParcelableException: Parcelable protocol requires a CREATOR field called CREATOR on class " + type.FullName);
        }

        internal void WriteValue(object value)
        {
            if (value is IParcelable)
            {
                _values.Add("parcelable");
                WriteParcelable((IParcelable)value, ParcelableWriteFlags.None);
            }
            else if (value is Bundle)
            {
                _values.Add("bundle");
                ((Bundle)value).WriteToParcel(this, ParcelableWriteFlags.None);
            }
            else if (value is IParcelable[])
            {
                _values.Add("parcelables");
                WriteParcelableArray((IParcelable[])value, ParcelableWriteFlags.None);
            }
            else if (value == null || value is string || value is int || value is long || value is float || value is double || value is bool || value is string[] || value is int[])
            {
                _values.Add("plain");
                _values.Add(value is Array ? ((Array)value).Clone() : value);
            }
            else
            {
                throw new Java.Lang.RuntimeException("Parcel: unable to marshal value " + value);
            }
        }

        internal object ReadValue(Java.Lang.ClassLoader loader)
        {
            var kind = (string)Read();
            switch (kind)
            {
                case "parcelable":
                    return ReadParcelable(loader);
                case "bundle":
                    var bundle = new Bundle();
                    bundle.ReadFromParcel(this, loader);
                    return bundle;
                case "parcelables":
                    return ReadParcelableArray(loader);
                default:
                    return Read();
            }
        }
    }

    /// <summary>
    /// A map of keys to values that can be marshalled through a parcel.
    /// </summary>
    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        Java.Lang.ClassLoader _classLoader;

        public Bundle()
        {
        }

        public Bundle(Bundle other)
        {
            if (other != null)
            {
                foreach (var pair in other._values)
                {
                    _values[pair.Key] = pair.Value;
                }
            }
        }

        public bool IsEmpty
        {
            get { return _values.Count == 0; }
        }

        public void SetClassLoader(Java.Lang.ClassLoader loader)
        {
            _classLoader = loader;
        }

        internal void Put(string key, object value)
        {
            _values[key] = value;
        }

        T Get<T>(string key, T defaultValue)
        {
            object value;
            if (_values.TryGetValue(key, out value) && value is T)
            {
                return (T)value;
            }
            return defaultValue;
        }

        public void PutString(string key, string value) { Put(key, value); }
        public string GetString(string key) { return Get<string>(key, null); }
        public void PutInt(string key, int value) { Put(key, value); }
        public int GetInt(string key) { return Get(key, 0); }
        public int GetInt(string key, int defaultValue) { return Get(key, defaultValue); }
        public void PutFloat(string key, float value) { Put(key, value); }
        public float GetFloat(string key) { return Get(key, 0f); }
        public float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }
        public void PutBoolean(string key, bool value) { Put(key, value); }
        public bool GetBoolean(string key, bool defaultValue) { return Get(key, defaultValue); }
        public void PutStringArray(string key, string[] value) { Put(key, value); }
        public void PutParcelable(string key, IParcelable value) { Put(key, value); }
        public IParcelable GetParcelable(string key) { return Get<IParcelable>(key, null); }

        public int DescribeContents()
        {
            return 0;
        }

        public void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
            dest.WriteInt(_values.Count);
            foreach (var pair in _values)
            {
                dest.WriteString(pair.Key);
                dest.WriteValue(pair.Value);
            }
        }

        internal void ReadFromParcel(Parcel source, Java.Lang.ClassLoader loader)
        {
            var count = source.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var key = source.ReadString();
                _values[key] = source.ReadValue(loader ?? _classLoader);
            }
        }

        /// <summary>
        /// A copy made by writing this bundle to a parcel and reading it back, as happens when it
        /// crosses to another activity or process.
        /// </summary>
        public Bundle Marshal()
        {
            // Android's Bundle has no Marshal method; it exists only in this stub.
            var parcel = Parcel.Obtain();
            WriteToParcel(parcel, ParcelableWriteFlags.None);
            parcel.SetDataPosition(0);
            var copy = new Bundle();
            copy.ReadFromParcel(parcel, _classLoader);
            return copy;
        }

        [Java.Interop.ExportField("CREATOR")]
        static IParcelableCreator InitializeCreator()
        {
            return new BundleCreator();
        }

        sealed class BundleCreator : Java.Lang.Object, IParcelableCreator
        {
            public Java.Lang.Object CreateFromParcel(Parcel source)
            {
                var bundle = new Bundle();
                bundle.ReadFromParcel(source, null);
                return bundle;
            }

            public Java.Lang.Object[] NewArray(int size)
            {
                return new Java.Lang.Object[size];
            }
        }

        public override string ToString()
        {
            return "Bundle[" + string.Join(", ", _values.Select(pair => pair.Key + "=" + (pair.Value is string[] ? "[" + string.Join(", ", (string[])pair.Value) + "]" : pair.Value))) + "]";
        }
    }

    /// <summary>
    /// Only Lollipop and M are defined here, while Android defines a code for every API level.
    /// </summary>
    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23
    }

    /// <summary>
    /// What the device says of itself.
    /// </summary>
    public static class Build
    {
        /// <summary>
        /// Android reads these from the device's system properties at run time; here they are fixed
        /// constants, which C# also inlines into the code that uses them.
        /// </summary>
        public const string Manufacturer = "Stand-in";
        public const string Model = "Stand-in Device";
        public const string Hardware = "standin";
        public const string Brand = "standin";
        public const string Board = "standin";
        public const string CpuAbi = "x86_64";
        public const string CpuAbi2 = "";

        public static class VERSION
        {
            /// <summary>
            /// Every version check sees API level 23 here, so code comparing SdkInt against
            /// Lollipop or M always takes the path for M and later.
            /// </summary>
            public const BuildVersionCodes SdkInt = BuildVersionCodes.M;
            public const string Release = "6.0";
        }
    }

    /// <summary>
    /// The device's storage.
    /// </summary>
    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory
        {
            get { return new Java.IO.File(Android.Device.Device.Current.SdcardPath); }
        }
    }
}
