/*
 * Shows a five-page introductory tour in a ViewPager, with an indicator bound to the pager and a
 * title line that follows the selected page. As soon as the activity is created, it records in the
 * default shared preferences that the tour was seen, so the flag is set even if the user leaves
 * without finishing. The Get Started button ends the activity with Result.Ok and the back button
 * ends it with Result.Canceled, which is how the caller tells the two exits apart. A nested
 * adapter builds the pages in code.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.IO;

using Dravevik.Views;

namespace Dravevik.Activities
{
	[Activity (ParentActivity = typeof (CreateActivity), ScreenOrientation = ScreenOrientation.Portrait)]	
	public class TourActivity : Android.Support.V7.App.AppCompatActivity
	{
		private App _application;
		private TourPagerAdapter _adapter;
		private ViewPager _viewPager;
		private ViewPagerIndicator _indicator;
		private TextView _titleTextView;

		public TourActivity ()
		{
		}

		protected override void OnCreate (Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			_application = (App) ApplicationContext;
			_adapter = new TourPagerAdapter ();

			SetContentView (Resource.Layout.TourLayout);
			_titleTextView = FindViewById<TextView> (Resource.Id.TitleTextView);
			_viewPager = FindViewById<ViewPager> (Resource.Id.ViewPager);
			_viewPager.Adapter = _adapter;
			_viewPager.PageSelected += OnViewPagerPageSelected;
			// A limit of 5 keeps every page of the five-page tour alive once it is built, so
			// swiping back never rebuilds a page.
			_viewPager.OffscreenPageLimit = 5;

			_indicator = FindViewById<ViewPagerIndicator> (Resource.Id.ViewPagerIndicator);
			_indicator.ViewPager = _viewPager;
			FindViewById<Button>(Resource.Id.GetStartedButton).Click += OnGetStartedButtonClick;	

			// The preference write runs on a worker task so OnCreate does not wait on it, and
			// Apply commits to disk asynchronously.
			Task.Run (() => 
			{
				var preferences = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences (this);
				var editor = preferences.Edit ();

				editor.PutBoolean ("UserLearnedTour", true);
				editor.Apply ();
			});
		}

		private void OnGetStartedButtonClick (object sender, EventArgs e)
		{
			SetResult (Result.Ok);
			Finish ();
		}

		/// <summary>
		/// The title is set only here, so it changes once the user moves to another page.
		/// PageSelected supplies the new index and the adapter maps it to a string resource.
		/// </summary>
		private void OnViewPagerPageSelected (object sender, ViewPager.PageSelectedEventArgs e)
		{
			_titleTextView.Text = _adapter.GetPageTitleFormatted (e.Position).ToString ();
		}	

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			// Inflate the menu; this adds items to the action bar if it is present.
			menu.Clear ();
			MenuInflater.Inflate (Resource.Menu.TourMenu, menu);
			return base.OnCreateOptionsMenu (menu);
		}
	
		public override void OnBackPressed ()
		{
			SetResult (Result.Canceled);
			Finish ();			
		}

		/// <summary>
		/// Supplies the five pages. The object returned by InstantiateItem is the page view itself,
		/// which is why IsViewFromObject compares by identity and DestroyItem can cast the object
		/// back to a View to remove it.
		/// </summary>
		private class TourPagerAdapter : PagerAdapter
		{
			public override int Count {
				get {
					return 5;
				}
			}

			public override bool IsViewFromObject (View view, Java.Lang.Object @object)
			{
				return view == @object;
			}

			public override Java.Lang.ICharSequence GetPageTitleFormatted (int position)
			{
				var resourceId = 0;

				// Only positions 0 to 4 map to a title, matching Count; any other position leaves
				// the id at 0.
				switch (position) {
					case 0:
						resourceId = Resource.String.TourTitle1;
						break;

					case 1:
						resourceId = Resource.String.TourTitle2;
						break;

					case 2:
						resourceId = Resource.String.TourTitle3;
						break;

					case 3:
						resourceId = Resource.String.TourTitle4;
						break;

					case 4:
						resourceId = Resource.String.TourTitle5;
						break;
				}

				return new Java.Lang.String (Application.Context.Resources.GetString (resourceId));
			}

			public override Java.Lang.Object InstantiateItem (ViewGroup container, int position)
			{
				var layout = new LinearLayout (container.Context);
				layout.LayoutParameters = new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
				layout.SetGravity (GravityFlags.Center);

				var imageView = new ImageView (container.Context);
				imageView.LayoutParameters = new ViewGroup.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);

				switch (position) {
					case 0:						
						// The first page shows the logo as a fixed 96 dp square instead of filling
						// the page. At a density of 2.0 that is 192 by 192 pixels, centred by the
						// gravity on both the layout and the item.
						var imageViewSize = (int) (96 * container.Context.Resources.DisplayMetrics.Density);
						var imageViewLayoutParams = new LinearLayout.LayoutParams (imageViewSize, imageViewSize);
						imageViewLayoutParams.Gravity = GravityFlags.Center;

						imageView.LayoutParameters = imageViewLayoutParams;
						imageView.SetImageResource (Resource.Drawable.GetStartedLogo);
						break;

					case 1:
						imageView.SetImageResource (Resource.Drawable.TourStep1);
						break;

					case 2:
						imageView.SetImageResource (Resource.Drawable.TourStep2);
						break;

					case 3:
						imageView.SetImageResource (Resource.Drawable.TourStep3);
						break;

					case 4:
						imageView.SetImageResource (Resource.Drawable.TourStep4);
						break;
				}

				layout.AddView (imageView);

				container.AddView (layout);
				return layout;
			}

			public override void DestroyItem (ViewGroup container, int position, Java.Lang.Object @object)
			{
				container.RemoveView ((View) @object);
			}
		}
	}
}
