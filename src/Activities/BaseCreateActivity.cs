/*
 * Hosts one creation fragment at a time under a toolbar. It opens with a CreateFragment and swaps
 * fragments through OnFragmentNavigation. Each fragment reports back through OnFragmentResumed,
 * which makes it the current fragment that receives Back and Up presses first. While resumed, the
 * activity registers itself on the shared App object, and it removes that registration on pause.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.V7.App;
using Android.Support.V4.App;

using System;
using Java.Lang;
using Dravevik.Fragments;
using Android.Views.InputMethods;
using Android.Support.V7.Widget;
using Android.Graphics;
using Dravevik.Models;
using Dravevik.Fragments.Creation;
using Android.Runtime;

namespace Dravevik.Activities
{

	[Preserve]
    public abstract class BaseCreateActivity : AppCompatActivity, IFragmentListener<BaseFragment>
    {
        /// <summary>
        /// Cast from ApplicationContext in OnCreate, so the lifecycle methods that use it rely on
        /// OnCreate having run first.
        /// </summary>
        private App _application;

        private Android.Support.V7.Widget.Toolbar _toolbar;
        /// <summary>
        /// The fragment that most recently reported itself through OnFragmentResumed; OnBackPressed
        /// reads it without a null check.
        /// </summary>
        private BaseFragment _fragment;

        public abstract void OnDravevikPublished(DravevikModel dravevik);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _application = (App) ApplicationContext;
			
            SetContentView(Resource.Layout.Toolbar);
			
            _toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(_toolbar);
            SupportActionBar.SetHomeButtonEnabled(true);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
				
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop) 
            {
                Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            }

            // A recreated activity keeps the fragment restored by its fragment manager.
            if (savedInstanceState == null)
            {
                // On first launch only; without this check a rotation would stack a second
                // CreateFragment over the restored one.
                OnFragmentNavigation(new CreateFragment());
            }
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
        }

        protected override void OnResume()
        {
            base.OnResume();
            _application.Activity = this;
        }

        protected override void OnPause()
        {
            // The registration is cleared only while it still refers to this activity, so another
            // activity's registration is left in place.
            if (_application.Activity != null && _application.Activity.Equals(this))
            {
                _application.Activity = null;
            }
            base.OnPause();
        }

        public void OnFragmentNavigation(BaseFragment fragment, bool history = true)
        {
            if (fragment != null)
            {
                Android.Support.V4.App.FragmentTransaction transaction = SupportFragmentManager.BeginTransaction();
                transaction.SetCustomAnimations(Resource.Animation.abc_fade_in, Resource.Animation.abc_fade_out);
                transaction.Replace(Resource.Id.frame, fragment);
                // Allowing state loss lets the replace go through even after the activity has
                // saved its state, at the cost that this change may not be restored.
                transaction.CommitAllowingStateLoss();
            }
        }

        public void OnFragmentResumed(BaseFragment fragment)
        {
            System.Console.WriteLine("OnFragmentResumed: {0}", fragment.Class.Name);

            // The previous fragment loses its visible hint before the new one gains it, so only
            // one fragment is ever marked visible; the title and options menu are then rebuilt for
            // the new fragment.
            if (_fragment != null)
            {
                _fragment.UserVisibleHint = false;
            }
            _fragment = fragment;
            _fragment.UserVisibleHint = true;
            _toolbar.SetTitle(_fragment.Title);
            SupportInvalidateOptionsMenu();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar Up button is routed through the same path as the hardware Back key.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            // The current fragment returns true when it handled Back itself; only otherwise does
            // the activity finish or pop.
            if (!_fragment.OnBackPressed())
            {
                base.OnBackPressed();
            }
        }
    }
}
