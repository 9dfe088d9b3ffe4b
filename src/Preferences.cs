/*
 * Caches developer settings from the default shared preferences in static properties. Until Update
 * is called with a context, the numbers are 0 and the strings null. APIEndpoint chooses a built-in
 * endpoint by index and otherwise falls back to the custom one.
 */
using Android.Content;
using Android.Preferences;
using Dravevik.Net;

namespace Dravevik
{
    /// <summary>
    /// Preference utility class.
    /// </summary>
    public static class Preferences
    {
        public static int APIEnvironment { get; private set; }
        public static string APICustomEndpoint { get; private set; }

        public static string APIEndpoint
        {
            get
            {
                string endpoint = APICustomEndpoint;

                // An index below the length of API.Endpoints picks a built-in entry, while a
                // larger one, such as 3 with three entries, returns the custom endpoint.
                if (APIEnvironment < API.Endpoints.Length)
                {
                    endpoint = API.Endpoints[APIEnvironment];
                }

                return endpoint;
            }
        }

        public static int FFmpegThreads { get; private set; }
        public static string FFmpegLogLevel { get; private set; }

        /// <summary>
        /// Updates the preference values.
        /// </summary>
        /// <param name="context">Context.</param>
        public static void Update(Context context)
        {
            var settings = PreferenceManager.GetDefaultSharedPreferences(context);

            // These numbers are stored as strings and parsed here, so a stored value that isn't an
            // integer makes int.Parse throw.
            APIEnvironment = int.Parse(settings.GetString("DeveloperAPIEnvironment", "0"));
            APICustomEndpoint = settings.GetString("DeveloperAPICustomEndpoint", string.Empty);

            FFmpegThreads = int.Parse(settings.GetString("DeveloperFFmpegThreads", "0"));
            FFmpegLogLevel = settings.GetString("DeveloperFFmpegLogLevel", "quiet");
        }
    }
}
