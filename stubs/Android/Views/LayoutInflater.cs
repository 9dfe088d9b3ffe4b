// Stand-in for Android.Views' LayoutInflater, menus and Android.Util's attribute sets: layouts and
// menus are read from the package's Resources/layout and Resources/menu XML files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Util;

namespace Android.Views
{
    /// <summary>
    /// Builds views from layout XML: Android short names, android.support.* names and the app's
    /// own full C# names, through their (Context, IAttributeSet) constructors.
    /// </summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Context _context;

        public LayoutInflater(Context context)
        {
            _context = context;
        }

        internal static XElement LoadXml(Context context, string folder, int resource)
        {
            var resources = context.Resources;
            var name = resources.NameOf(resource);
            if (name == null)
            {
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + resource.ToString("x"));
            }
            var path = Path.Combine(resources.Directory, "Resources", folder, name.Value.Value + ".xml");
            return XDocument.Load(path).Root;
        }

        public View Inflate(int resource, ViewGroup root)
        {
            return Inflate(resource, root, root != null);
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var xml = LoadXml(_context, "layout", resource);
            // A merge layout here ignores attachToRoot and a null root fails on AddView, unlike
            // Android, which throws InflateException unless a root is given and attachToRoot is
            // true.
            if (xml.Name.LocalName == "merge")
            {
                foreach (var element in xml.Elements())
                {
                    root.AddView(CreateView(element, root));
                }
                return root;
            }
            var view = CreateView(xml, root);
            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }
            return view;
        }

        View CreateView(XElement element, ViewGroup parent)
        {
            if (element.Name.LocalName == "include")
            {
                // The included view gets layout params built with no parent, and the include tag's
                // own layout_* attributes are ignored, unlike Android, where they override those
                // of the included root.
                var included = Inflate(_context.Resources.IdOf((string)element.Attribute("layout")), null, false);
                var id = (string)element.Attribute(AndroidNs + "id");
                if (id != null)
                {
                    included.Id = _context.Resources.IdOf(id);
                }
                return included;
            }
            var type = FindViewType(element.Name.LocalName);
            var attrs = new XmlAttributeSet(element, _context.Resources);
            View view;
            try
            {
                view = (View)Activator.CreateInstance(type, _context, attrs);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw new InflateException("Binary XML file: Error inflating class " + element.Name.LocalName, e.InnerException);
            }
            view.LayoutParameters = attrs.CreateLayoutParams(parent);
            var group = view as ViewGroup;
            if (group != null)
            {
                foreach (var child in element.Elements())
                {
                    group.AddView(CreateView(child, group));
                }
            }
            var finish = view as IInflateFinished;
            if (finish != null)
            {
                finish.OnFinishInflate();
            }
            return view;
        }

        static readonly Dictionary<string, Type> __types = new Dictionary<string, Type>();

        /// <summary>
        /// The managed type of a layout element: a short name in Android.Widget, Android.Views or
        /// Android.Webkit, or a full name matched without regard to case.
        /// </summary>
        internal static Type FindViewType(string name)
        {
            lock (__types)
            {
                Type type;
                if (__types.TryGetValue(name, out type))
                {
                    return type;
                }
                var candidates = name.Contains(".") ? new[] { name } : new[] { "Android.Widget." + name, "Android.Views." + name, "Android.Webkit." + name };
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (System.Reflection.ReflectionTypeLoadException)
                    {
                        continue;
                    }
                    type = types.FirstOrDefault(t => typeof(View).IsAssignableFrom(t) && candidates.Any(c => string.Equals(c, t.FullName.Replace('+', '.'), StringComparison.OrdinalIgnoreCase)));
                    if (type != null)
                    {
                        break;
                    }
                }
                if (type == null)
                {
                    throw new InflateException("Binary XML file: Error inflating class " + name);
                }
                return __types[name] = type;
            }
        }
    }

    /// <summary>
    /// Views that finish setting up once their layout children are added.
    /// </summary>
    internal interface IInflateFinished
    {
        void OnFinishInflate();
    }

    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message, System.Exception inner = null) : base(message + (inner == null ? string.Empty : ": " + inner))
        {
        }
    }

    public interface IMenuItem : Android.Runtime.IJavaObject
    {
        int ItemId { get; }
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu : Android.Runtime.IJavaObject
    {
        IMenuItem FindItem(int id);
        IMenuItem Add(int groupId, int itemId, int order, string title);
        void Clear();
    }

    /// <summary>
    /// An options menu item.
    /// </summary>
    public sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        readonly Context _context;

        internal MenuItem(Context context, int id, string title)
        {
            _context = context;
            ItemId = id;
            TitleFormatted = title;
            IsEnabled = true;
            IsVisible = true;
        }

        public int ItemId { get; private set; }
        public string TitleFormatted { get; private set; }
        public bool IsEnabled { get; private set; }
        public bool IsVisible { get; private set; }

        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
    }

    /// <summary>
    /// An activity's options menu.
    /// </summary>
    public sealed class Menu : Java.Lang.Object, IMenu
    {
        readonly Context _context;
        readonly List<MenuItem> _items = new List<MenuItem>();

        internal Menu(Context context)
        {
            _context = context;
        }

        internal IEnumerable<MenuItem> Items
        {
            get { return _items.ToList(); }
        }

        public int Size() { return _items.Count; }
        public IMenuItem FindItem(int id) { return _items.FirstOrDefault(item => item.ItemId == id); }
        public void Clear() { _items.Clear(); }

        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            // The group and order are ignored; items keep insertion order, unlike Android, which
            // sorts menu items by order.
            var item = new MenuItem(_context, itemId, title);
            _items.Add(item);
            return item;
        }
    }

    /// <summary>
    /// Adds the items of a menu XML file to a menu.
    /// </summary>
    public class MenuInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Context _context;

        public MenuInflater(Context context)
        {
            _context = context;
        }

        public void Inflate(int menuRes, IMenu menu)
        {
            var xml = LayoutInflater.LoadXml(_context, "menu", menuRes);
            // Items inside groups and submenus all land flat in the top menu, unlike Android,
            // which builds submenus and keeps group ids.
            foreach (var item in xml.Descendants("item"))
            {
                var id = (string)item.Attribute(AndroidNs + "id");
                var title = _context.Resources.Resolve((string)item.Attribute(AndroidNs + "title"));
                var added = menu.Add(0, id == null ? 0 : _context.Resources.IdOf(id), 0, title);
                var enabled = (string)item.Attribute(AndroidNs + "enabled");
                if (enabled != null)
                {
                    added.SetEnabled(bool.Parse(enabled));
                }
                var visible = (string)item.Attribute(AndroidNs + "visible");
                if (visible != null)
                {
                    added.SetVisible(bool.Parse(visible));
                }
            }
        }
    }
}

namespace Android.Util
{
    public interface IAttributeSet : Android.Runtime.IJavaObject
    {
    }

    /// <summary>
    /// A layout element's attributes.
    /// </summary>
    public sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly XElement _element;
        readonly Android.Content.Res.Resources _resources;

        internal XmlAttributeSet(XElement element, Android.Content.Res.Resources resources)
        {
            _element = element;
            _resources = resources;
        }

        public string GetAttributeValue(string namespaceUri, string name)
        {
            return (string)_element.Attribute(XName.Get(name, namespaceUri ?? string.Empty));
        }

        internal string Android(string name)
        {
            return (string)_element.Attribute(AndroidNs + name);
        }

        /// <summary>
        /// An app-namespace attribute (app:name, or any non-android namespace).
        /// </summary>
        internal string GetAppAttribute(string name)
        {
            var attribute = _element.Attributes().FirstOrDefault(a => a.Name.LocalName == name && a.Name.Namespace != AndroidNs);
            return attribute == null ? null : attribute.Value;
        }

        internal string Resolve(string text)
        {
            return _resources.Resolve(text);
        }

        int Size(string text)
        {
            switch (text)
            {
                case null:
                // A missing size counts as wrap_content here, unlike Android, which throws when a
                // child element lacks layout_width or layout_height.
                case "wrap_content":
                    return global::Android.Views.ViewGroup.LayoutParams.WrapContent;
                case "match_parent":
                case "fill_parent":
                    return global::Android.Views.ViewGroup.LayoutParams.MatchParent;
                default:
                    return (int)Math.Round(_resources.ParseDimension(text));
            }
        }

        /// <summary>
        /// Layout params of the parent's kind from android:layout_* attributes.
        /// </summary>
        internal global::Android.Views.ViewGroup.LayoutParams CreateLayoutParams(global::Android.Views.ViewGroup parent)
        {
            var width = Size(Android("layout_width"));
            var height = Size(Android("layout_height"));
            global::Android.Views.ViewGroup.LayoutParams result;
            if (parent is global::Android.Widget.LinearLayout)
            {
                var lp = new global::Android.Widget.LinearLayout.LayoutParams(width, height);
                var weight = Android("layout_weight");
                if (weight != null)
                {
                    lp.Weight = float.Parse(weight, System.Globalization.CultureInfo.InvariantCulture);
                }
                result = lp;
            }
            else if (parent is global::Android.Widget.RelativeLayout)
            {
                // These params carry no layout rules (below, alignParent and the like), unlike
                // Android, which reads them from the attributes.
                result = new global::Android.Widget.RelativeLayout.LayoutParams(width, height);
            }
            else if (parent is global::Android.Widget.FrameLayout)
            {
                result = new global::Android.Widget.FrameLayout.LayoutParams(width, height);
            }
            else
            {
                // A view inflated with no parent still gets params here, unlike Android, which
                // leaves a parentless root without layout params.
                result = new global::Android.Views.ViewGroup.MarginLayoutParams(width, height);
            }
            var margins = result as global::Android.Views.ViewGroup.MarginLayoutParams;
            if (margins != null && Android("layout_margin") != null)
            {
                var margin = Size(Android("layout_margin"));
                margins.SetMargins(margin, margin, margin, margin);
            }
            return result;
        }

        /// <summary>
        /// Sets the android: attributes every view has: id, visibility, enabled.
        /// </summary>
        internal void ApplyTo(global::Android.Views.View view)
        {
            var id = Android("id");
            if (id != null)
            {
                view.Id = _resources.IdOf(id);
            }
            switch (Android("visibility"))
            {
                case "gone":
                    view.Visibility = global::Android.Views.ViewStates.Gone;
                    break;
                case "invisible":
                    view.Visibility = global::Android.Views.ViewStates.Invisible;
                    break;
            }
            if (Android("enabled") == "false")
            {
                view.Enabled = false;
            }
        }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public DisplayMetrics()
        {
            WidthPixels = global::Android.Device.Device.ScreenWidth;
            HeightPixels = global::Android.Device.Device.ScreenHeight;
            Density = global::Android.Device.Device.ScreenDensity;
            ScaledDensity = Density;
            DensityDpi = (int)(160 * Density);
            Xdpi = DensityDpi;
            Ydpi = DensityDpi;
        }

        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; }
        public float ScaledDensity { get; set; }
        public int DensityDpi { get; set; }
        public float Xdpi { get; set; }
        public float Ydpi { get; set; }
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
        Pt = 3
    }

    public static class TypedValue
    {
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            switch (unit)
            {
                case ComplexUnitType.Dip:
                    return value * metrics.Density;
                case ComplexUnitType.Sp:
                    return value * metrics.ScaledDensity;
                case ComplexUnitType.Pt:
                    return value * metrics.Xdpi / 72f;
                default:
                    return value;
            }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ShowFlags
    {
        Forced = 2
    }

    [Flags]
    public enum HideSoftInputFlags
    {
    }

    public enum ImeAction
    {
        Next = 5
    }

    /// <summary>
    /// The soft keyboard: the device notes whether it shows.
    /// </summary>
    public sealed class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new InputMethodManager();

        public bool IsKeyboardShown { get; private set; }

        public bool ShowSoftInput(Android.Views.View view, ShowFlags flags)
        {
            IsKeyboardShown = true;
            return true;
        }

        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            IsKeyboardShown = false;
            return true;
        }
    }
}

namespace Android.Views.Animations
{
    /// <summary>
    /// An animation: it ends at once, raising its events.
    /// </summary>
    public class Animation : Java.Lang.Object
    {
        public class AnimationEndEventArgs : EventArgs
        {
            public AnimationEndEventArgs(Animation animation)
            {
                Animation = animation;
            }

            public Animation Animation { get; private set; }
        }

        public class AnimationStartEventArgs : EventArgs
        {
            public AnimationStartEventArgs(Animation animation)
            {
                Animation = animation;
            }

            public Animation Animation { get; private set; }
        }

        public long Duration { get; set; }
        public bool FillAfter { get; set; }

        public event EventHandler<AnimationStartEventArgs> AnimationStart;
        public event EventHandler<AnimationEndEventArgs> AnimationEnd;

        internal void Run(Android.Views.View view)
        {
            // Start and end events fire together in one posted callback and Duration is ignored,
            // unlike Android, where the end comes after the animation runs.
            view.Post(() =>
            {
                if (AnimationStart != null)
                {
                    AnimationStart(this, new AnimationStartEventArgs(this));
                }
                if (AnimationEnd != null)
                {
                    AnimationEnd(this, new AnimationEndEventArgs(this));
                }
            });
        }
    }

    public class AlphaAnimation : Animation
    {
        /// <summary>
        /// Both alpha values are ignored; the view's alpha never changes.
        /// </summary>
        public AlphaAnimation(float fromAlpha, float toAlpha)
        {
        }
    }
}
