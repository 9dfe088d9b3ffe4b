/*
 * Hosts one trimming step for a slice passed in the intent, or a camera step when no slice is
 * passed. OnCreate picks the first fragment from the slice type, and OnFragmentNavigation puts the
 * slice into the arguments of each fragment it swaps in. Fragments report back through
 * OnFragmentResumed, which records the fragment that back presses and the toolbar's up arrow are
 * handed to. OnResume and OnPause keep the application's current-activity reference pointing here
 * while this screen is in the foreground.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Dravevik.Data;
using Dravevik.Utils;
using Dravevik.Fragments;
using Dravevik.Fragments.Trim;
using Dravevik.Models.Creation;
using Dravevik.Views;

namespace Dravevik.Activities
{    
    [Activity(ScreenOrientation = ScreenOrientation.Portrait)]
    public class TrimSliceActivity : AppCompatActivity, IFragmentListener<BaseFragment>
    {
        public const string BundleWord      = "word";
        /// <summary>
        /// Key used both for the parcel read from the starting intent and for the parcel put into
        /// each fragment's arguments.
        /// </summary>
        public const string BundleSlice     = "slice";
        public const int RequestTrimSlice   = 9;

        App                 _application;
        Toolbar             _toolbar;
        BaseFragment        _fragment;
        SliceModel          _slice;

        bool                _startedFromCamera;

        public TrimSliceActivity() : base() {
        }

        public bool IsStartedFromCamera         { get { return _startedFromCamera; } }

        protected override void OnCreate (Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);

            _application = (App)ApplicationContext;
            SetContentView(Resource.Layout.activity_trim_slice);
            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);

            SetSupportActionBar (_toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(false);

            // The system-bar background flag exists only from Lollipop (API 21) onward, so older
            // devices skip it.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            }

            var parcel = Intent.GetParcelableExtra(BundleSlice) as SliceParcel;
            if (parcel != null)
            {
                _slice = parcel.Content;
            }

            // A slice of a type other than UserVideo or UserImage leaves the container without a
            // fragment.
            if (_slice != null)
            {
                if (_slice.Type == SliceModel.SliceType.UserVideo)
                {
                    OnFragmentNavigation(new VideoTrimFragment());
                } else if (_slice.Type == SliceModel.SliceType.UserImage)
                {
                    OnFragmentNavigation(new ImageTrimFragment());
                }
            } else
            {
                // With no slice the activity is in camera mode, which fragments can read through
                // IsStartedFromCamera.
                _startedFromCamera = true;
                OnFragmentNavigation(new CameraFragment());
            }
        }

        public void OnFragmentNavigation(BaseFragment fragment, bool history = true)
        {
            if (fragment != null)
            {
                if (_slice != null)
                {
                    // Arguments are created only when missing, so values a caller already put in
                    // the bundle are kept alongside the slice.
                    if (fragment.Arguments == null)
                    {
                        fragment.Arguments = new Bundle();
                    }
                    fragment.Arguments.PutParcelable(BundleSlice, new SliceParcel(_slice));
                }

                var transaction = SupportFragmentManager.BeginTransaction();
                transaction.SetCustomAnimations(Resource.Animation.slide_in_right, Resource.Animation.slide_out_left);
                // No back-stack entry is added here, so once the fragment declines a back press,
                // the base handling finishes the activity rather than restoring an earlier
                // fragment.
                transaction.Replace(Resource.Id.activity_trim_fragment_container, fragment);
                transaction.Commit();
            }
        }

        public void OnFragmentResumed(BaseFragment fragment)
        {
            // The resumed fragment becomes the one that back presses go to, and the options menu
            // is rebuilt for it.
            _fragment = fragment;
            SupportInvalidateOptionsMenu();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The up arrow is treated as a back press, so the current fragment handles both the
            // same way.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed() 
        {
            // The fragment returns true when it consumed the back press, and only otherwise does
            // the activity's default back handling run.
            if (!_fragment.OnBackPressed())
            {
                base.OnBackPressed();
            }
        }

        protected override void OnResume() 
        {
            base.OnResume();
            _application.Activity = this;
        }

        protected override void OnPause() 
        {
            // Clears the shared reference only if it still points here, so a reference set by
            // another activity is left untouched.
            if (_application.Activity != null && _application.Activity.Equals(this))
            {
                _application.Activity = null;
            }
            base.OnPause();
        }
    }
}
