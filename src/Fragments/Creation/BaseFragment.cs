/*
 * Gives the creation screens a shared lifecycle. OnCreate loads the sequence and DravevikModel
 * from saved state or arguments, and OnSaveInstanceState writes them back. Navigate passes them on
 * by packing them into the destination's arguments. The hosting activity, cast to
 * IFragmentListener on attach, performs the actual fragment switch and is told whenever a fragment
 * resumes. Subclasses override Title, OnBackPressed and the visibility hooks.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Dravevik.Activities;
using Dravevik.Data;
using Dravevik.Models;
using Dravevik.Models.Creation;

namespace Dravevik.Fragments.Creation
{
    /// <summary>
    /// Base for the creation screens: carries the sequence and dravevik models between fragments
    /// through argument bundles and saved state.
    /// </summary>
    public class BaseFragment : Android.Support.V4.App.Fragment
    {
        public const string BundleSequence = "sequence";
        public const string BundleDravevik = "dravevik";
        /// <summary>
        /// Set in OnAttach and cleared in OnDetach, so calls made while detached skip notifying the
        /// host.
        /// </summary>
        private IFragmentListener<BaseFragment> _listener;

        protected SequenceModel _sequence;
        protected DravevikModel _dravevik;

        public virtual int Title => Resource.String.dravevik;

        public override bool UserVisibleHint
        {
            get { return base.UserVisibleHint; }
            // Assigning the hint runs OnUserVisible or OnUserHidden after the base value is
            // stored, so subclasses see the new state.
            set
            {
                base.UserVisibleHint = value;
                if (UserVisibleHint)
                {
                    OnUserVisible();
                }
                else
                {
                    OnUserHidden();
                }
            }
        }

        /// <summary>
        /// Models come from the saved state, else from the arguments bundle; either key may be
        /// absent, and then the field keeps whatever a subclass set before calling base.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Without this the options-menu overrides of this class and its subclasses are not
            // called.
            HasOptionsMenu = true;

            // Init Model
            Bundle arguments = savedInstanceState ?? Arguments;
            // Both are null for a fragment created without arguments and without saved state, and
            // then no model is loaded.
            if (arguments != null)
            {
                SequenceParcel sequenceParcel = arguments.GetParcelable(BundleSequence) as SequenceParcel;
                DravevikParcel dravevikParcel = arguments.GetParcelable(BundleDravevik) as DravevikParcel;

                if (sequenceParcel != null)
                {
                    _sequence = sequenceParcel.Content;
                }
                if (dravevikParcel != null)
                {
                    _dravevik = dravevikParcel.Content;
                }
            }
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            try
            {
                // A host that doesn't implement the interface fails here at attach time, with a
                // message naming the interface, rather than at the first navigation.
                _listener = (IFragmentListener<BaseFragment>)activity;
            }
            catch (InvalidCastException)
            {
                throw new InvalidCastException("Activity needs to implement IFragmentListener.");
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Settings is reported as handled, while the feedback case below falls through to
                // the base result instead.
                case Resource.Id.MenuSettings:
                    StartActivity(new Intent(Activity, typeof(SettingsActivity)));
                    return true;
                case Resource.Id.MenuFeedback:
                    Intent emailIntent = new Intent(Intent.ActionSendto);
                    emailIntent.SetData(Android.Net.Uri.Parse("mailto:"));

                    emailIntent.PutExtra(Intent.ExtraEmail, new string[] { "feedback@mail.example" });
                    emailIntent.PutExtra(Intent.ExtraSubject, "Dravevik for Messenger Feedback");

                    StartActivity(Intent.CreateChooser(emailIntent, "Email Feedback via ..."));
                    break;
            }
            return base.OnOptionsItemSelected(item);
        }

        public virtual void OnUserVisible()
        {
        }

        public virtual void OnUserHidden()
        {
        }

        /// <summary>
        /// Returning false tells the caller that back was not consumed; overrides return true when
        /// they handle it themselves.
        /// </summary>
        public virtual bool OnBackPressed()
        {
            return false;
        }

        public override void OnResume()
        {
            base.OnResume();
            Console.WriteLine("[{0}] OnResume", Class.Name);
            // Reports this fragment to the host on every resume, including returns from other
            // activities.
            if (_listener != null)
            {
                _listener.OnFragmentResumed(this);
            }
        }

        /// <summary>
        /// Replaces any arguments the destination already had with fresh parcels of this fragment's
        /// models, and null models are simply left out. If this fragment is detached, the arguments
        /// are still set but no navigation happens.
        /// </summary>
        public void Navigate(BaseFragment fragment, bool history = true)
        {
            // Create new arguments for the destination fragment
            Bundle arguments = new Bundle();
            if (_sequence != null)
            {
                arguments.PutParcelable(BundleSequence, new SequenceParcel(_sequence));
            }
            if (_dravevik != null)
            {
                arguments.PutParcelable(BundleDravevik, new DravevikParcel(_dravevik));
            }
            fragment.Arguments = arguments;

            if (_listener != null)
            {
                _listener.OnFragmentNavigation(fragment, history);
            }
        }

        /// <summary>
        /// Models are saved under the same keys as arguments, so OnCreate reads them back on
        /// recreation.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState)
        {
            if (_sequence != null)
            {
                outState.PutParcelable(BundleSequence, new SequenceParcel(_sequence));
            }
            if (_dravevik != null)
            {
                outState.PutParcelable(BundleDravevik, new DravevikParcel(_dravevik));
            }
            base.OnSaveInstanceState(outState);
        }

        public override void OnPause()
        {
            Console.WriteLine("[{0}] OnPause", Class.Name);
            base.OnPause();
        }

        public override void OnDetach()
        {
            // Dropped before the base call, so Navigate and OnResume stop reaching an activity
            // that is going away.
            _listener = null;
            base.OnDetach();
        }
    }
}
