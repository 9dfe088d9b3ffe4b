// The stand-in device's package manager side: an app assembly installed like an APK (its
// manifest, resources, assets and the components its attributes declare), and its preferences.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;

namespace Android.Device
{
    public enum ActivityState
    {
        Initialized,
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
        Destroyed
    }

    /// <summary>
    /// An installed app: its assembly, the files beside it and its components.
    /// </summary>
    public sealed class InstalledPackage
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly string _dataFolder;
        Android.Content.Res.Resources _resources;

        internal InstalledPackage(Assembly assembly, string dataRoot)
        {
            Assembly = assembly;
            Directory = Path.GetDirectoryName(assembly.Location);
            // The manifest beside the assembly is the one its resource ids were made from; an app
            // with no Resource class (another app in the same folder) is named by its assembly.
            var manifest = Path.Combine(Directory, "Properties", "AndroidManifest.xml");
            if (File.Exists(manifest) && assembly.GetTypes().Any(t => t.Name == "Resource" && t.GetNestedTypes().Any(n => n.Name == "Id")))
            {
                var root = XDocument.Load(manifest).Root;
                Name = (string)root.Attribute("package");
                VersionName = (string)root.Attribute(AndroidNs + "versionName");
                VersionCode = int.Parse((string)root.Attribute(AndroidNs + "versionCode") ?? "1");
                var application = root.Element("application");
                Label = application == null ? null : (string)application.Attribute(AndroidNs + "label");
            }
            else
            {
                Name = assembly.GetName().Name.ToLowerInvariant();
                VersionName = "1.0";
                VersionCode = 1;
            }
            Label = Label ?? Name;
            InstalledAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _dataFolder = Path.Combine(dataRoot, "data", Name);
            var types = assembly.GetTypes();
            ApplicationType = types.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null) ?? typeof(Application);
            Activities = types.Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ActivityAttribute>() != null).ToList();
            Services = types.Where(t => typeof(Service).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<ServiceAttribute>() != null).ToList();
        }

        public Assembly Assembly { get; private set; }
        public string Directory { get; private set; }
        public string Name { get; private set; }
        public string VersionName { get; private set; }
        public int VersionCode { get; private set; }
        public string Label { get; private set; }
        public long InstalledAt { get; private set; }
        public Type ApplicationType { get; private set; }
        public List<Type> Activities { get; private set; }
        public List<Type> Services { get; private set; }
        public Application Application { get; internal set; }

        public Android.Content.Res.Resources Resources
        {
            get { return _resources ?? (_resources = new Android.Content.Res.Resources(Assembly, Directory)); }
        }

        public Android.Content.Res.AssetManager Assets
        {
            get { return new Android.Content.Res.AssetManager(Path.Combine(Directory, "Assets")); }
        }

        public Type Launcher
        {
            get { return Activities.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>().MainLauncher); }
        }

        /// <summary>
        /// A folder of the app's data dir (cache, files, shared_prefs), made if missing.
        /// </summary>
        public string DataDirectory(string name)
        {
            var path = Path.Combine(_dataFolder, name);
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        public string PreferencesPath
        {
            get { return Path.Combine(DataDirectory("shared_prefs"), Name + "_preferences.xml"); }
        }

        /// <summary>
        /// Whether an activity's intent filters take an implicit intent: action, scheme and type.
        /// </summary>
        internal bool Accepts(Type activity, Android.Content.Intent intent)
        {
            // Categories are never checked. So a filter without the default category still takes
            // an implicit intent here, which Android refuses for startActivity.
            foreach (var filter in activity.GetCustomAttributes<IntentFilterAttribute>())
            {
                if (!filter.Actions.Contains(intent.Action))
                {
                    continue;
                }
                if (filter.DataScheme != null && filter.DataScheme != intent.Scheme)
                {
                    continue;
                }
                if (filter.DataScheme == null && intent.Data != null && intent.Type == null)
                {
                    continue;
                }
                if (filter.DataMimeType != null && !MimeMatches(filter.DataMimeType, intent.Type))
                {
                    continue;
                }
                if (filter.DataMimeType == null && intent.Type != null)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        static bool MimeMatches(string pattern, string type)
        {
            if (type == null)
            {
                return false;
            }
            if (pattern == "*/*" || pattern == type)
            {
                return true;
            }
            return pattern.EndsWith("/*") && type.StartsWith(pattern.Substring(0, pattern.Length - 1));
        }
    }

    /// <summary>
    /// Preferences kept in Android's XML format in shared_prefs.
    /// </summary>
    public sealed class SharedPreferences : Java.Lang.Object, Android.Content.ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> __open = new Dictionary<string, SharedPreferences>();
        readonly string _path;
        readonly object _lock = new object();
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        readonly List<Android.Content.ISharedPreferencesOnSharedPreferenceChangeListener> _listeners = new List<Android.Content.ISharedPreferencesOnSharedPreferenceChangeListener>();

        SharedPreferences(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                // Only string, boolean, int, long and float elements are read. A string set, which
                // Android stores as a set element, is skipped here and then lost at the next
                // Write, since Write rebuilds the file from the loaded values.
                foreach (var element in XDocument.Load(path).Root.Elements())
                {
                    var name = (string)element.Attribute("name");
                    var value = (string)element.Attribute("value");
                    switch (element.Name.LocalName)
                    {
                        case "string": _values[name] = element.Value; break;
                        case "boolean": _values[name] = bool.Parse(value); break;
                        case "int": _values[name] = int.Parse(value); break;
                        case "long": _values[name] = long.Parse(value); break;
                        case "float": _values[name] = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                    }
                }
            }
        }

        public static SharedPreferences Open(string path)
        {
            lock (__open)
            {
                SharedPreferences preferences;
                if (!__open.TryGetValue(path, out preferences))
                {
                    preferences = __open[path] = new SharedPreferences(path);
                }
                return preferences;
            }
        }

        internal static void CloseAll()
        {
            lock (__open)
            {
                __open.Clear();
            }
        }

        public bool Contains(string key)
        {
            lock (_lock)
            {
                return _values.ContainsKey(key);
            }
        }

        T Get<T>(string key, T defValue)
        {
            lock (_lock)
            {
                object value;
                if (!_values.TryGetValue(key, out value))
                {
                    return defValue;
                }
                if (!(value is T))
                {
                    // A stored value of another type throws InvalidCastException, where Android
                    // throws ClassCastException.
                    throw new InvalidCastException(key + " is not a " + typeof(T).Name);
                }
                return (T)value;
            }
        }

        public string GetString(string key, string defValue) { return Get(key, defValue); }
        public bool GetBoolean(string key, bool defValue) { return Get(key, defValue); }

        public Android.Content.ISharedPreferencesEditor Edit()
        {
            return new Editor(this);
        }

        public void RegisterOnSharedPreferenceChangeListener(Android.Content.ISharedPreferencesOnSharedPreferenceChangeListener listener)
        {
            lock (_lock)
            {
                // Listeners are held strongly in this stub. Android keeps them in a weak map, so
                // there a listener with no other reference can stop being called.
                _listeners.Add(listener);
            }
        }

        public void UnregisterOnSharedPreferenceChangeListener(Android.Content.ISharedPreferencesOnSharedPreferenceChangeListener listener)
        {
            lock (_lock)
            {
                _listeners.Remove(listener);
            }
        }

        void Apply(Dictionary<string, object> changes)
        {
            List<Android.Content.ISharedPreferencesOnSharedPreferenceChangeListener> listeners;
            lock (_lock)
            {
                foreach (var change in changes)
                {
                    if (change.Value == null)
                    {
                        _values.Remove(change.Key);
                    }
                    else
                    {
                        _values[change.Key] = change.Value;
                    }
                }
                Write();
                listeners = _listeners.ToList();
            }
            if (listeners.Count > 0)
            {
                Android.OS.Looper.MainLooper.Post(() =>
                {
                    // Every key that was put is reported, even when its value did not change.
                    // Android notifies only for keys whose value actually changed.
                    foreach (var key in changes.Keys)
                    {
                        foreach (var listener in listeners)
                        {
                            listener.OnSharedPreferenceChanged(this, key);
                        }
                    }
                });
            }
        }

        void Write()
        {
            var map = new XElement("map");
            foreach (var pair in _values)
            {
                if (pair.Value is string)
                {
                    map.Add(new XElement("string", new XAttribute("name", pair.Key), pair.Value));
                }
                else
                {
                    var kind = pair.Value is bool ? "boolean" : pair.Value is int ? "int" : pair.Value is long ? "long" : "float";
                    var text = pair.Value is bool ? pair.Value.ToString().ToLowerInvariant() : Convert.ToString(pair.Value, System.Globalization.CultureInfo.InvariantCulture);
                    map.Add(new XElement(kind, new XAttribute("name", pair.Key), new XAttribute("value", text)));
                }
            }
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_path));
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"), map).Save(_path);
        }

        sealed class Editor : Java.Lang.Object, Android.Content.ISharedPreferencesEditor
        {
            readonly SharedPreferences _preferences;
            readonly Dictionary<string, object> _changes = new Dictionary<string, object>();

            public Editor(SharedPreferences preferences)
            {
                _preferences = preferences;
            }

            public Android.Content.ISharedPreferencesEditor PutString(string key, string value) { _changes[key] = value; return this; }
            public Android.Content.ISharedPreferencesEditor PutBoolean(string key, bool value) { _changes[key] = value; return this; }

            public bool Commit()
            {
                // The write happens at once and Commit always returns true; a failed write throws
                // instead of giving Android's false. Apply below is the same synchronous write,
                // not Android's background one.
                _preferences.Apply(_changes);
                return true;
            }

            public void Apply()
            {
                Commit();
            }
        }
    }
}
