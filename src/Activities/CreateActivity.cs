using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Dravevik.Models;

namespace Dravevik.Activities
{
    /// <summary>
    /// The launcher: the creation screens, opened by links to the app's scheme too. On a start
    /// before the tour has been seen, the tour opens first.
    /// </summary>
    [Preserve]
    [Activity(Label = "@string/dravevik", MainLauncher = true)]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = Constants.SchemeHostname)]
    public class CreateActivity : BaseCreateActivity
    {
        public const int RequestTour = 1;
        public const int RequestShareToMessenger = 2;

        const string MessengerPackage = "com.facebook.orca";
        const string MessengerExtraProtocolVersion = "com.facebook.orca.extra.PROTOCOL_VERSION";
        const string MessengerExtraApplicationId = "com.facebook.orca.extra.APPLICATION_ID";
        const string MessengerExtraMetadata = "com.facebook.orca.extra.METADATA";
        const int MessengerProtocolVersion = 20150314;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var preferences = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);
            if (!preferences.GetBoolean("UserLearnedTour", false))
            {
                StartActivityForResult(new Intent(this, typeof(TourActivity)), RequestTour);
            }
        }

        /// <summary>
        /// Hands the video to Messenger as its platform takes it: a share intent to Messenger's
        /// package with the video's uri and type, the app's id and the sentence.
        /// </summary>
        public override void OnDravevikPublished(DravevikModel dravevik)
        {
            var path = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", dravevik.SharedFilename);

            var intent = new Intent(Intent.ActionSend);
            intent.SetPackage(MessengerPackage);
            intent.SetType("video/mp4");
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
            intent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(path)));
            intent.PutExtra(MessengerExtraProtocolVersion, MessengerProtocolVersion);
            intent.PutExtra(MessengerExtraApplicationId, Constants.FacebookMessengerApplicationId);
            intent.PutExtra(MessengerExtraMetadata, dravevik.Sentence);
            StartActivityForResult(intent, RequestShareToMessenger);

            Global.Tracker.Track("Publish Dravevik",
                new KeyValuePair<string, object>("Dravevik GUID", dravevik.Id.ToString()),
                new KeyValuePair<string, object>("Sentence", dravevik.Sentence));
        }
    }
}
