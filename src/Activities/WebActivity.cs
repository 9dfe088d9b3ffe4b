/*
 * Shows a page in a WebView under a toolbar whose up arrow acts as back. Callers build the launch
 * intent with CreateIntent, which packs a string resource id for the title and a path that
 * OnCreate reads back under the same two keys.
 */
using Android.App;
using Android.Support.V7.App;

namespace Dravevik.Activities
{
	/// <summary>
	/// Activity for displaying web (static pages such as terms).
	/// </summary>
	[Activity(Label = "Settings")]
	public class WebActivity : AppCompatActivity
	{
		/// <summary>
		/// These extra keys are shared by CreateIntent and OnCreate, so renaming one side alone
		/// breaks the hand-off.
		/// </summary>
		const string BundleTitle = "title";
		const string BundlePath = "path";

		private Android.Support.V7.Widget.Toolbar _toolbar;
		private Android.Webkit.WebView _webView;

		/// <summary>
        /// Creates the launch intent.
        /// </summary>
        /// <returns>The launch intent.</returns>
        /// <param name="context">Context.</param>
        /// <param name="title">Title.</param>
        /// <param name="path">Path.</param>
        public static Android.Content.Intent CreateIntent(Android.Content.Context context, int title, string path)
        {
            var intent = new Android.Content.Intent(context, typeof(WebActivity));
            intent.PutExtra(BundleTitle, title);
            intent.PutExtra(BundlePath, path);
            return intent;
        }

		protected override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.Screen_Web);

            _toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.Toolbar);
			SetSupportActionBar(_toolbar);

			SupportActionBar.SetDisplayHomeAsUpEnabled(true);
			// The title extra is read as a resource id and falls back to 0 when the intent carries
			// none.
			SupportActionBar.SetTitle(Intent.GetIntExtra(BundleTitle, 0));
			SupportActionBar.SetDisplayShowTitleEnabled(true);

            _webView = FindViewById<Android.Webkit.WebView>(Resource.Id.WebView);
            // The path extra goes to LoadUrl unchanged, so it has to be something LoadUrl accepts,
            // such as a full URL.
            _webView.LoadUrl(Intent.GetStringExtra(BundlePath));
		}

		public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
		{
			// The toolbar's up arrow reports Android's Home id, so it closes the screen the same
			// way the device back button does.
			if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();

                return true;
            }

            return base.OnOptionsItemSelected(item);
		}
	}
}
