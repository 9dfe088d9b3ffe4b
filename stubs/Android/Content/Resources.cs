// Stand-in for Android.Content.Res and Android.Content.PM: the package's values XML and assets,
// read from the Resources/ and Assets/ folders beside the app's assembly, with names found from
// ids through the app's Resource class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.Res
{
    /// <summary>
    /// The app's resources: ids mapped to names and values.
    /// </summary>
    public class Resources : Java.Lang.Object
    {
        readonly Dictionary<int, KeyValuePair<string, string>> _names = new Dictionary<int, KeyValuePair<string, string>>();
        readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        readonly Dictionary<string, XElement> _values = new Dictionary<string, XElement>();
        readonly string _directory;
        readonly Android.Util.DisplayMetrics _metrics = new Android.Util.DisplayMetrics();

        /// <summary>
        /// Reads the Resource class's nested classes (Id, Layout, String, ...) from the app's
        /// assembly and its values XML from the folder.
        /// </summary>
        public Resources(Assembly assembly, string directory)
        {
            _directory = directory;
            var resource = assembly == null ? null : assembly.GetTypes().FirstOrDefault(type => type.Name == "Resource" && type.DeclaringType == null && type.GetNestedTypes().Any(nested => nested.Name == "Id"));
            if (resource != null)
            {
                foreach (var nested in resource.GetNestedTypes())
                {
                    foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        if (field.FieldType == typeof(int) && nested.Name != "Styleable")
                        {
                            var id = (int)field.GetValue(null);
                            _names[id] = new KeyValuePair<string, string>(nested.Name, field.Name);
                            _ids[nested.Name + "/" + field.Name] = id;
                        }
                    }
                }
            }
            var values = Path.Combine(directory, "Resources", "values");
            if (System.IO.Directory.Exists(values))
            {
                foreach (var file in System.IO.Directory.GetFiles(values, "*.xml"))
                {
                    foreach (var element in XDocument.Load(file).Root.Elements())
                    {
                        var name = (string)element.Attribute("name");
                        if (name != null)
                        {
                            var kind = element.Name.LocalName == "item" ? (string)element.Attribute("type") : element.Name.LocalName;
                            _values[KindOf(kind) + "/" + name] = element;
                        }
                    }
                }
            }
        }

        static string KindOf(string xmlKind)
        {
            switch (xmlKind)
            {
                case "string": return "String";
                case "color": return "Color";
                case "dimen": return "Dimension";
                case "drawable": return "Drawable";
                case "string-array":
                case "array":
                case "integer-array": return "Array";
                case "integer": return "Integer";
                case "bool": return "Boolean";
                default: return xmlKind;
            }
        }

        public Android.Util.DisplayMetrics DisplayMetrics
        {
            get { return _metrics; }
        }

        internal string Directory
        {
            get { return _directory; }
        }

        /// <summary>
        /// The kind and name of an id, e.g. ("Id", "toolbar"); framework ids are named "android:...".
        /// </summary>
        public KeyValuePair<string, string>? NameOf(int id)
        {
            KeyValuePair<string, string> name;
            if (_names.TryGetValue(id, out name))
            {
                return name;
            }
            if (id == Android.Resource.Id.Home)
            {
                return new KeyValuePair<string, string>("Id", "home");
            }
            return null;
        }

        /// <summary>
        /// The id of a "@kind/name" reference, as layouts and values write them.
        /// </summary>
        public int IdOf(string reference)
        {
            var text = reference.TrimStart('@', '+');
            var slash = text.IndexOf('/');
            var kind = KindOf(text.Substring(0, slash));
            switch (kind)
            {
                case "id": kind = "Id"; break;
                case "layout": kind = "Layout"; break;
                case "anim": kind = "Animation"; break;
                case "menu": kind = "Menu"; break;
                case "attr": kind = "Attribute"; break;
                case "xml": kind = "Xml"; break;
            }
            int id;
            return _ids.TryGetValue(kind + "/" + text.Substring(slash + 1), out id) ? id : 0;
        }

        XElement Value(int id, string kind)
        {
            var name = NameOf(id);
            XElement element;
            if (name == null || !_values.TryGetValue(kind + "/" + name.Value.Value, out element))
            {
                throw new NotFoundException("Resource ID #0x" + id.ToString("x") + " is not a " + kind);
            }
            return element;
        }

        /// <summary>
        /// A value's text, with "@kind/name" references followed and Android's escapes undone.
        /// </summary>
        internal string Resolve(string text)
        {
            if (text != null && text.StartsWith("@") && text.Contains("/"))
            {
                var id = IdOf(text);
                var name = NameOf(id);
                if (name != null)
                {
                    XElement element;
                    if (_values.TryGetValue(name.Value.Key + "/" + name.Value.Value, out element))
                    {
                        return Resolve(element.Value);
                    }
                }
            }
            return text == null ? null : text.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n");
        }

        public string GetString(int id)
        {
            if (id == Android.Resource.String.Ok || id == Android.Resource.String.Cancel)
            {
                // Fixed English text is returned for these two ids in this stub, whereas Android
                // returns the framework's text for the device's current locale.
                return id == Android.Resource.String.Ok ? "OK" : "Cancel";
            }
            return Resolve(Value(id, "String").Value);
        }

        public string[] GetStringArray(int id)
        {
            return Value(id, "Array").Elements("item").Select(item => Resolve(item.Value)).ToArray();
        }

        public Android.Graphics.Color GetColor(int id)
        {
            return Android.Graphics.Color.ParseColor(Resolve(Value(id, "Color").Value.Trim()));
        }

        /// <summary>
        /// A drawable, or a colour resource as a colour drawable.
        /// </summary>
        public Android.Graphics.Drawables.Drawable GetDrawable(int id)
        {
            var name = NameOf(id);
            var element = Value(id, name != null && name.Value.Key == "Color" ? "Color" : "Drawable");
            // Every drawable is built as a ColorDrawable from the value's text in this stub, so
            // only colour values work; Android also loads bitmap and XML drawables.
            return new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.ParseColor(Resolve(element.Value.Trim())));
        }

        public float GetDimension(int id)
        {
            return ParseDimension(Resolve(Value(id, "Dimension").Value.Trim()));
        }

        public int GetDimensionPixelSize(int id)
        {
            // This only rounds, so 0.4 pixels gives 0 and Math.Round's banker's rounding turns 2.5
            // into 2; Android's getDimensionPixelSize keeps any non-zero size at least one pixel.
            return (int)Math.Round(GetDimension(id));
        }

        /// <summary>
        /// Pixels of a dimension such as "48dp", "16sp" or "12px" at the device's density.
        /// </summary>
        public float ParseDimension(string text)
        {
            text = Resolve(text).Trim();
            var number = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            var unit = text.Substring(number.Length);
            var value = float.Parse(number, CultureInfo.InvariantCulture);
            switch (unit)
            {
                case "dp":
                case "dip":
                case "sp":
                    // In this stub "sp" is scaled by Density like "dp", whereas Android scales sp
                    // by the font-scaled density. Units such as "in" and "mm" fall through to the
                    // raw number here, whereas Android converts them using the screen's dpi.
                    return value * _metrics.Density;
                case "pt":
                    return value * _metrics.Xdpi / 72f;
                default:
                    return value;
            }
        }

        public Theme NewTheme()
        {
            return new Theme(this);
        }

        /// <summary>
        /// Reads an element's attributes by a styleable's attribute ids.
        /// </summary>
        public sealed class Theme : Java.Lang.Object
        {
            readonly Resources _resources;

            internal Theme(Resources resources)
            {
                _resources = resources;
            }

            /// <summary>
            /// Only attributes written on a layout element are read here; defStyleAttr, defStyleRes
            /// and theme values are ignored, whereas Android falls back to them when an attribute
            /// is absent.
            /// </summary>
            public TypedArray ObtainStyledAttributes(Android.Util.IAttributeSet set, int[] attrs, int defStyleAttr, int defStyleRes)
            {
                var values = new string[attrs.Length];
                var xml = set as Android.Util.XmlAttributeSet;
                for (var i = 0; i < attrs.Length; i++)
                {
                    var name = _resources.NameOf(attrs[i]);
                    if (name != null && xml != null)
                    {
                        values[i] = xml.GetAppAttribute(name.Value.Value);
                    }
                }
                return new TypedArray(_resources, values);
            }
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>
    /// Attribute values read from a layout element by index.
    /// </summary>
    public sealed class TypedArray : Java.Lang.Object
    {
        readonly Resources _resources;
        readonly string[] _values;

        internal TypedArray(Resources resources, string[] values)
        {
            _resources = resources;
            _values = values;
        }

        string Text(int index)
        {
            return index < _values.Length && _values[index] != null ? _resources.Resolve(_values[index]) : null;
        }

        /// <summary>
        /// This stub's Recycle has an empty body, whereas Android returns the array to a shared
        /// pool, after which it must not be used.
        /// </summary>
        public void Recycle()
        {
        }

        public int GetInt(int index, int defValue)
        {
            var text = Text(index);
            return text == null ? defValue : int.Parse(text, CultureInfo.InvariantCulture);
        }

        public float GetFloat(int index, float defValue)
        {
            var text = Text(index);
            return text == null ? defValue : float.Parse(text, CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(int index, bool defValue)
        {
            var text = Text(index);
            return text == null ? defValue : bool.Parse(text);
        }

        public string GetString(int index)
        {
            return Text(index);
        }

        public int GetDimensionPixelSize(int index, int defValue)
        {
            var text = Text(index);
            return text == null ? defValue : (int)Math.Round(_resources.ParseDimension(text));
        }

        public int GetResourceId(int index, int defValue)
        {
            return index < _values.Length && _values[index] != null && _values[index].StartsWith("@") ? _resources.IdOf(_values[index]) : defValue;
        }

        public Android.Graphics.Drawables.Drawable GetDrawable(int index)
        {
            var id = GetResourceId(index, 0);
            return id == 0 ? null : _resources.GetDrawable(id);
        }
    }

    /// <summary>
    /// Reads files from the package's Assets folder.
    /// </summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        readonly string _directory;

        public AssetManager(string directory)
        {
            _directory = directory;
        }

        internal string PathOf(string name)
        {
            var path = Path.Combine(_directory, name);
            if (!File.Exists(path))
            {
                throw new Java.IO.FileNotFoundException(name);
            }
            return path;
        }

        public Stream Open(string fileName)
        {
            return File.OpenRead(PathOf(fileName));
        }

        public AssetFileDescriptor OpenFd(string fileName)
        {
            var path = PathOf(fileName);
            return new AssetFileDescriptor(path, 0, new FileInfo(path).Length);
        }
    }

    public sealed class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(string path, long startOffset, long length)
        {
            FileDescriptor = new Java.IO.FileDescriptor(path);
            StartOffset = startOffset;
            Length = length;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; private set; }
        public long StartOffset { get; private set; }
        public long Length { get; private set; }

        /// <summary>
        /// Close has an empty body in this stub, whereas Android closes the underlying file
        /// descriptor.
        /// </summary>
        public void Close()
        {
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    /// <summary>
    /// Answers for the packages installed on the device.
    /// </summary>
    public class PackageManager : Java.Lang.Object
    {
        readonly Android.Device.InstalledPackage _package;

        internal PackageManager(Android.Device.InstalledPackage package)
        {
            _package = package;
        }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var package = Android.Device.Device.Current.FindPackage(packageName);
            if (package == null)
            {
                throw new NameNotFoundException(packageName);
            }
            return new PackageInfo
            {
                PackageName = package.Name,
                VersionName = package.VersionName,
                VersionCode = package.VersionCode,
                FirstInstallTime = package.InstalledAt,
                LastUpdateTime = package.InstalledAt
            };
        }

        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return GetPackageInfo(packageName, (PackageInfoFlags)flags);
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string message) : base(message)
            {
            }
        }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
        public long FirstInstallTime { get; set; }
        public long LastUpdateTime { get; set; }
    }
}

namespace Java.IO
{
    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Android
{
    /// <summary>
    /// The framework's own resource ids.
    /// </summary>
    public static class Resource
    {
        public static class Id
        {
            public const int Home = 0x0102002c;
            public const int Edit = 0x01020003;
        }

        public static class String
        {
            public const int Cancel = 0x01040000;
            public const int Ok = 0x0104000a;
        }
    }
}
