/*
 * Shows the settings screen built from the settings XML resource and reacts to edits while the
 * screen is in front. The terms and privacy entries each open WebActivity with their title and the
 * URL taken from a string resource, and mark the click as handled. OnResume registers the activity
 * as a listener on the default shared preferences and OnPause unregisters it, so
 * Preferences.Update runs on a change only while this screen is visible. Keeping that pairing
 * stops the listener from staying registered after the screen is gone.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Preferences;

namespace Dravevik.Activities
{
    /// <summary>
    /// The developer settings that Preferences.Update reads, stored under its keys and as the
    /// strings it parses; a change applies to the next request or render. The static pages open
    /// in WebActivity.
    /// </summary>
    [Activity(Label = "Settings")]
    public class SettingsActivity : PreferenceActivity, ISharedPreferencesOnSharedPreferenceChangeListener
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            AddPreferencesFromResource(Resource.Xml.settings);

            FindPreference("terms").PreferenceClick += (sender, e) =>
            {
                StartActivity(WebActivity.CreateIntent(this, Resource.String.settings_terms, GetString(Resource.String.settings_terms_url)));
                e.Handled = true;
            };
            FindPreference("privacy").PreferenceClick += (sender, e) =>
            {
                StartActivity(WebActivity.CreateIntent(this, Resource.String.settings_privacy, GetString(Resource.String.settings_privacy_url)));
                e.Handled = true;
            };
        }

        protected override void OnResume()
        {
            base.OnResume();
            PreferenceManager.GetDefaultSharedPreferences(this).RegisterOnSharedPreferenceChangeListener(this);
        }

        protected override void OnPause()
        {
            PreferenceManager.GetDefaultSharedPreferences(this).UnregisterOnSharedPreferenceChangeListener(this);
            base.OnPause();
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            // Runs for any changed key; the key itself is not passed on.
            Preferences.Update(this);
        }
    }
}
