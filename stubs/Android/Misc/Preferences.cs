// Stand-in for Android.Preferences' preference screens: a PreferenceActivity shows the
// preferences of an XML resource as rows (named on the screen by their keys); a list preference
// asks in a single-choice dialog, a text preference in a dialog with a field named "edit", and
// both store their value in the default shared preferences.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Preferences
{
    /// <summary>
    /// One setting, shown as a row.
    /// </summary>
    public class Preference : Java.Lang.Object
    {
        public class PreferenceClickEventArgs : EventArgs
        {
            public PreferenceClickEventArgs(bool handled, Preference preference)
            {
                Handled = handled;
                Preference = preference;
            }

            public bool Handled { get; set; }
            public Preference Preference { get; private set; }
        }

        internal Context _context;

        public string Key { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        internal string DefaultValue { get; set; }

        public event EventHandler<PreferenceClickEventArgs> PreferenceClick;

        internal ISharedPreferences SharedPreferences
        {
            get { return PreferenceManager.GetDefaultSharedPreferences(_context); }
        }

        /// <summary>
        /// The stored value as the screen shows it.
        /// </summary>
        internal virtual string Shown
        {
            get { return Summary; }
        }

        /// <summary>
        /// Android's Preference.performClick calls onClick first and then the click listener, and
        /// does neither when the preference is disabled; here the PreferenceClick handlers run
        /// first, OnClick runs only when none of them sets Handled, and nothing checks whether the
        /// preference is enabled.
        /// </summary>
        internal void PerformClick()
        {
            var args = new PreferenceClickEventArgs(false, this);
            if (PreferenceClick != null)
            {
                PreferenceClick(this, args);
            }
            if (!args.Handled)
            {
                OnClick();
            }
        }

        protected virtual void OnClick()
        {
        }

        internal void Persist(string value)
        {
            SharedPreferences.Edit().PutString(Key, value).Commit();
        }
    }

    public class PreferenceGroup : Preference
    {
        internal readonly List<Preference> Children = new List<Preference>();
    }

    public class PreferenceScreen : PreferenceGroup
    {
    }

    public class PreferenceCategory : PreferenceGroup
    {
    }

    /// <summary>
    /// A setting picked from a list of entries.
    /// </summary>
    public class ListPreference : Preference
    {
        public string[] Entries { get; set; }
        public string[] EntryValues { get; set; }

        public string Value
        {
            get { return SharedPreferences.GetString(Key, DefaultValue); }
            set { Persist(value); }
        }

        internal override string Shown
        {
            get
            {
                var index = Array.IndexOf(EntryValues, Value);
                return index < 0 ? Value : Entries[index];
            }
        }

        protected override void OnClick()
        {
            new AlertDialog.Builder(_context)
                .SetTitle(Title)
                .SetSingleChoiceItems(Entries, Array.IndexOf(EntryValues, Value), (sender, e) =>
                {
                    Value = EntryValues[e.Which];
                    ((Dialog)sender).Dismiss();
                })
                .SetNegativeButton(Android.Resource.String.Cancel, null)
                .Show();
        }
    }

    /// <summary>
    /// A setting typed into a text field.
    /// </summary>
    public class EditTextPreference : Preference
    {
        public string Text
        {
            get { return SharedPreferences.GetString(Key, DefaultValue); }
            set { Persist(value); }
        }

        internal override string Shown
        {
            get { return Text; }
        }

        protected override void OnClick()
        {
            var field = new EditText(_context);
            field.Id = Android.Resource.Id.Edit;
            field.Text = Text;
            new AlertDialog.Builder(_context)
                .SetTitle(Title)
                .SetView(field)
                .SetPositiveButton(Android.Resource.String.Ok, (sender, e) => Text = field.Text)
                .SetNegativeButton(Android.Resource.String.Cancel, null)
                .Show();
        }
    }

    /// <summary>
    /// An activity that shows a preference screen.
    /// </summary>
    public class PreferenceActivity : Activity
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        public PreferenceScreen PreferenceScreen { get; private set; }

        /// <summary>
        /// Reads the preferences of an XML resource and shows a row for each.
        /// </summary>
        public void AddPreferencesFromResource(int preferencesResId)
        {
            PreferenceScreen = (PreferenceScreen)Read(LayoutInflater.LoadXml(this, "xml", preferencesResId));
            var rows = new LinearLayout(this) { Orientation = Orientation.Vertical };
            AddRows(PreferenceScreen, rows);
            SetContentView(rows);
        }

        Preference Read(XElement element)
        {
            var type = Type.GetType("Android.Preferences." + element.Name.LocalName) ?? typeof(Preference);
            var preference = (Preference)Activator.CreateInstance(type);
            preference._context = this;
            preference.Key = (string)element.Attribute(AndroidNs + "key");
            preference.Title = Resources.Resolve((string)element.Attribute(AndroidNs + "title"));
            preference.Summary = Resources.Resolve((string)element.Attribute(AndroidNs + "summary"));
            // Android writes a preference's default value to the shared preferences when the
            // preference is attached; here DefaultValue is only returned by the Value and Text
            // getters and never stored, so other readers of the shared preferences find no value
            // until one is set.
            preference.DefaultValue = Resources.Resolve((string)element.Attribute(AndroidNs + "defaultValue"));
            var list = preference as ListPreference;
            if (list != null)
            {
                list.Entries = Resources.GetStringArray(Resources.IdOf((string)element.Attribute(AndroidNs + "entries")));
                list.EntryValues = Resources.GetStringArray(Resources.IdOf((string)element.Attribute(AndroidNs + "entryValues")));
            }
            var group = preference as PreferenceGroup;
            if (group != null)
            {
                group.Children.AddRange(element.Elements().Select(Read));
            }
            return preference;
        }

        void AddRows(PreferenceGroup group, LinearLayout rows)
        {
            foreach (var preference in group.Children)
            {
                var row = new PreferenceView(this, preference);
                row.Click += (sender, e) => preference.PerformClick();
                rows.AddView(row);
                // In Android a nested PreferenceScreen shows as one row that opens its own screen;
                // here each nested group's children are added inline below the group's row.
                if (preference is PreferenceGroup)
                {
                    AddRows((PreferenceGroup)preference, rows);
                }
            }
        }

        public Preference FindPreference(string key)
        {
            // Android returns null when no screen has been set; here a call before
            // AddPreferencesFromResource throws a NullReferenceException.
            return Find(PreferenceScreen, key);
        }

        static Preference Find(PreferenceGroup group, string key)
        {
            foreach (var preference in group.Children)
            {
                if (preference.Key == key)
                {
                    return preference;
                }
                var found = preference is PreferenceGroup ? Find((PreferenceGroup)preference, key) : null;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// A preference's row: its key names it on the screen, with its title and value.
        /// </summary>
        sealed class PreferenceView : LinearLayout
        {
            readonly Preference _preference;

            public PreferenceView(Context context, Preference preference) : base(context)
            {
                _preference = preference;
            }

            internal override string IdName
            {
                get { return _preference.Key; }
            }

            internal override string DescribeState()
            {
                var shown = _preference.Shown;
                return "\"" + _preference.Title + "\"" + (shown == null ? string.Empty : " = \"" + shown + "\"");
            }
        }
    }
}
