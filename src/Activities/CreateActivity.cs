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

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var preferences = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(this);
            if (!preferences.GetBoolean("UserLearnedTour", false))
            {
                StartActivityForResult(new Intent(this, typeof(TourActivity)), RequestTour);
            }
        }

        public override void OnDravevikPublished(DravevikModel dravevik)
        {
        }
    }
}
