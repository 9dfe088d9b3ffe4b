// Stand-in for Android.Content: contexts, intents, preferences, and the package's resources and
// assets, read from the files that the app's build puts beside its assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.OS;

namespace Android.Content
{
    /// <summary>
    /// Access to the app's environment, backed by the device's installed package.
    /// </summary>
    public class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";
        public const string InputMethodService = "input_method";

        internal Android.Device.InstalledPackage _package;

        public Context()
        {
        }

        internal Android.Device.InstalledPackage Package
        {
            get { return _package ?? (Android.App.Application.Context != null ? Android.App.Application.Context._package : null); }
        }

        public virtual Context ApplicationContext
        {
            get { return Package.Application; }
        }

        public virtual string PackageName
        {
            get { return Package.Name; }
        }

        public virtual Android.Content.Res.Resources Resources
        {
            get { return Package.Resources; }
        }

        public virtual Android.Content.Res.AssetManager Assets
        {
            get { return Package.Assets; }
        }

        public virtual Android.Content.Res.Resources.Theme Theme
        {
            // Each read builds a fresh theme in this stub, whereas Android's getTheme returns the
            // same theme object on every call for a given context.
            get { return Package.Resources.NewTheme(); }
        }

        public virtual Android.Content.PM.PackageManager PackageManager
        {
            get { return new Android.Content.PM.PackageManager(Package); }
        }

        public virtual ContentResolver ContentResolver
        {
            get { return new ContentResolver(); }
        }

        public virtual Java.IO.File CacheDir
        {
            get { return new Java.IO.File(Package.DataDirectory("cache")); }
        }

        public virtual Java.IO.File FilesDir
        {
            get { return new Java.IO.File(Package.DataDirectory("files")); }
        }

        public string GetString(int resId)
        {
            return Resources.GetString(resId);
        }

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case LayoutInflaterService:
                    return new Android.Views.LayoutInflater(this);
                case InputMethodService:
                    return Android.Views.InputMethods.InputMethodManager.Instance;
                default:
                    return null;
            }
        }

        public virtual void StartActivity(Intent intent)
        {
            Android.Device.Device.Current.StartActivity(this, intent, -1, null);
        }

        public virtual void SendBroadcast(Intent intent)
        {
            // Only a log line is written here; Android delivers the intent to every matching
            // registered receiver, and this stub reaches none.
            Android.Device.Device.Current.Log("broadcast " + intent);
        }

        public virtual bool BindService(Intent service, IServiceConnection connection, Bind flags)
        {
            // The flags argument is ignored in this stub, whereas Android only creates a service
            // that is not already running when AutoCreate is among the flags.
            return Android.Device.Device.Current.BindService(this, service, connection);
        }

        public virtual void UnbindService(IServiceConnection connection)
        {
            Android.Device.Device.Current.UnbindService(connection);
        }

        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            // The mode argument is ignored here; the file name is simply the given name plus
            // ".xml" under the shared_prefs data folder.
            return Android.Device.SharedPreferences.Open(Path.Combine(Package.DataDirectory("shared_prefs"), name + ".xml"));
        }
    }

    public enum FileCreationMode
    {
        Private = 0
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper()
        {
        }
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1
    }

    public interface IServiceConnection : Android.Runtime.IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    /// <summary>
    /// Names an app component.
    /// </summary>
    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(string packageName, string className)
        {
            PackageName = packageName;
            ClassName = className;
        }

        public ComponentName(Context context, Type type)
        {
            PackageName = context.PackageName;
            ClassName = type.FullName;
            Type = type;
        }

        public string PackageName { get; private set; }
        public string ClassName { get; private set; }
        internal Type Type { get; set; }

        public override string ToString()
        {
            return "ComponentInfo{" + PackageName + "/" + ClassName + "}";
        }
    }

    /// <summary>
    /// This class has an empty body in this stub, unlike Android's ContentResolver, which offers
    /// query, insert, update, delete and stream-opening methods.
    /// </summary>
    public class ContentResolver : Java.Lang.Object
    {
    }

    public interface IDialogInterface : Android.Runtime.IJavaObject
    {
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; private set; }
    }

    public interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
        void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
        void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        bool Commit();
        void Apply();
    }

    public interface ISharedPreferencesOnSharedPreferenceChangeListener : Android.Runtime.IJavaObject
    {
        void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
    }

    /// <summary>
    /// What to start: an explicit component, or an action, data and type for the device to resolve.
    /// </summary>
    public partial class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendto = "android.intent.action.SENDTO";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        Bundle _extras;
        readonly List<string> _categories = new List<string>();

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(packageContext, type);
        }

        public Intent(Intent other)
        {
            Action = other.Action;
            Data = other.Data;
            Type = other.Type;
            Component = other.Component;
            Flags = other.Flags;
            Package = other.Package;
            _categories.AddRange(other._categories);
            if (other._extras != null)
            {
                _extras = new Bundle(other._extras);
            }
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ComponentName Component { get; set; }
        public ActivityFlags Flags { get; set; }
        public string Package { get; set; }

        public string Scheme
        {
            get { return Data == null ? null : Data.Scheme; }
        }

        internal Bundle RawExtras
        {
            get { return _extras; }
            set { _extras = value; }
        }

        Bundle EnsureExtras()
        {
            return _extras ?? (_extras = new Bundle());
        }

        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetPackage(string packageName) { Package = packageName; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { _categories.Add(category); return this; }

        public Intent PutExtra(string name, string value) { EnsureExtras().PutString(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { EnsureExtras().PutStringArray(name, value); return this; }
        public Intent PutExtra(string name, int value) { EnsureExtras().PutInt(name, value); return this; }
        public Intent PutExtra(string name, IParcelable value) { EnsureExtras().PutParcelable(name, value); return this; }

        public string GetStringExtra(string name) { return _extras == null ? null : _extras.GetString(name); }
        public int GetIntExtra(string name, int defaultValue) { return _extras == null ? defaultValue : _extras.GetInt(name, defaultValue); }
        public Java.Lang.Object GetParcelableExtra(string name) { return _extras == null ? null : _extras.GetParcelable(name) as Java.Lang.Object; }

        public static Intent CreateChooser(Intent target, string title)
        {
            var intent = new Intent(ActionChooser);
            intent.PutExtra(ExtraIntent, target);
            intent.PutExtra(ExtraTitle, title);
            return intent;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null) parts.Add("act=" + Action);
            if (_categories.Count > 0) parts.Add("cat=[" + string.Join(",", _categories) + "]");
            if (Data != null) parts.Add("dat=" + Data);
            if (Type != null) parts.Add("typ=" + Type);
            if (Package != null) parts.Add("pkg=" + Package);
            if (Component != null) parts.Add("cmp=" + Component.PackageName + "/" + Component.ClassName);
            if (_extras != null && !_extras.IsEmpty) parts.Add("extras=" + _extras);
            // Flags are left out of this text, unlike Android's Intent.toString, which adds
            // "flg=0x..." whenever any flag is set.
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    /// <summary>
    /// A marshallable intent, so an intent can ride inside another's extras.
    /// </summary>
    public partial class Intent : IParcelable
    {
        public int DescribeContents()
        {
            return 0;
        }

        public void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
            dest.WriteString(Action);
            dest.WriteString(Data == null ? null : Data.ToString());
            dest.WriteString(Type);
            dest.WriteString(Package);
            dest.WriteString(Component == null ? null : Component.PackageName);
            dest.WriteString(Component == null ? null : Component.ClassName);
            dest.WriteInt((int)Flags);
            dest.WriteString(string.Join("\n", _categories));
            dest.WriteParcelable(_extras, flags);
        }

        [Java.Interop.ExportField("CREATOR")]
        static IParcelableCreator InitializeCreator()
        {
            return new IntentCreator();
        }

        sealed class IntentCreator : Java.Lang.Object, IParcelableCreator
        {
            public Java.Lang.Object CreateFromParcel(Parcel source)
            {
                var intent = new Intent(source.ReadString());
                var data = source.ReadString();
                intent.Data = data == null ? null : Android.Net.Uri.Parse(data);
                intent.Type = source.ReadString();
                intent.Package = source.ReadString();
                var componentPackage = source.ReadString();
                var componentClass = source.ReadString();
                if (componentClass != null)
                {
                    intent.Component = new ComponentName(componentPackage, componentClass);
                }
                intent.Flags = (ActivityFlags)source.ReadInt();
                var categories = source.ReadString();
                if (!string.IsNullOrEmpty(categories))
                {
                    intent._categories.AddRange(categories.Split('\n'));
                }
                intent._extras = (Bundle)source.ReadParcelable(null);
                return intent;
            }

            public Java.Lang.Object[] NewArray(int size)
            {
                return new Java.Lang.Object[size];
            }
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        GrantReadUriPermission = 1
    }
}

namespace Android.Net
{
    /// <summary>
    /// An immutable URI reference.
    /// </summary>
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        public int DescribeContents()
        {
            return 0;
        }

        public void WriteToParcel(Android.OS.Parcel dest, Android.OS.ParcelableWriteFlags flags)
        {
            dest.WriteString(_text);
        }

        [Java.Interop.ExportField("CREATOR")]
        static Android.OS.IParcelableCreator InitializeCreator()
        {
            return new UriCreator();
        }

        sealed class UriCreator : Java.Lang.Object, Android.OS.IParcelableCreator
        {
            public Java.Lang.Object CreateFromParcel(Android.OS.Parcel source)
            {
                return Parse(source.ReadString());
            }

            public Java.Lang.Object[] NewArray(int size)
            {
                return new Java.Lang.Object[size];
            }
        }

        readonly string _text;
        readonly System.Uri _uri;

        Uri(string text)
        {
            _text = text;
            System.Uri.TryCreate(text, UriKind.Absolute, out _uri);
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri("file://" + file.AbsolutePath);
        }

        public string Scheme
        {
            get
            {
                var colon = _text.IndexOf(':');
                return colon > 0 ? _text.Substring(0, colon) : null;
            }
        }

        public string Path
        {
            // Only an absolute URI gives a path here, so a relative reference such as "a/b" yields
            // null, whereas Android's getPath returns "a/b".
            get { return _uri == null ? null : System.Uri.UnescapeDataString(_uri.AbsolutePath); }
        }

        /// <summary>
        /// The first value of the named query parameter, decoded; null when there is none.
        /// </summary>
        public string GetQueryParameter(string key)
        {
            if (_uri == null || _uri.Query.Length <= 1)
            {
                return null;
            }
            foreach (var pair in _uri.Query.Substring(1).Split('&'))
            {
                var equals = pair.IndexOf('=');
                var name = System.Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                if (name == key)
                {
                    return equals < 0 ? string.Empty : System.Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                }
            }
            return null;
        }

        public override string ToString()
        {
            return _text;
        }

        public override bool Equals(object obj)
        {
            return obj is Uri && ((Uri)obj)._text == _text;
        }

        public override int GetHashCode()
        {
            return _text.GetHashCode();
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        /// <summary>
        /// The app's preferences file, shared_prefs/PACKAGE_preferences.xml in its data folder.
        /// </summary>
        public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context)
        {
            return context.GetSharedPreferences(context.PackageName + "_preferences", Android.Content.FileCreationMode.Private);
        }
    }
}
