using System;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Views;
using Dravevik.Activities;
using Dravevik.Data;
using Dravevik.Models.Creation;

namespace Dravevik.Fragments.Trim
{
    /// <summary>
    /// Base fragment (video or image rendering).
    /// </summary>
    public class BaseFragment : Fragment
    {
        /// <summary>
        /// Bundle key for the slice parcel, shared by arguments, saved state and the render result
        /// intent.
        /// </summary>
        public const string BundleSlice = "slice";

        /// <summary>
        /// Set only while attached, so check for null before use.
        /// </summary>
        protected IFragmentListener<BaseFragment> _listener;
        protected SliceModel _slice;
        protected TrimData _data;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BaseFragment()
        {
        }

        /// <summary>
        /// Called when the fragment is created.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            HasOptionsMenu = true;

            Bundle arguments = Arguments;

            // _data stays null when no arguments are given, yet the subclasses use it without
            // checking.
            if (arguments != null)
            {
                var parcel = arguments.GetParcelable(BundleSlice) as SliceParcel;

                if (parcel != null)
                {
                    _slice = parcel.Content;
                }

                // Missing keys keep the constructor's values, so a bundle with no trim keys gives
                // Scale 1.0.
                _data = new TrimData();
                _data.Scale = arguments.GetFloat(TrimData.BundleScale, _data.Scale);
                _data.Offset = arguments.GetFloat(TrimData.BundleOffset);
                _data.X = arguments.GetInt(TrimData.BundleX);
                _data.Y = arguments.GetInt(TrimData.BundleY);
                _data.Width = arguments.GetInt(TrimData.BundleWidth);
                _data.Height = arguments.GetInt(TrimData.BundleHeight);
            }
        }

        /// <summary>
        /// Called when the fragment is attached.
        /// </summary>
        /// <param name="activity">Activity.</param>
        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);

            // The hosting activity must implement IFragmentListener<BaseFragment>; failing that,
            // attach throws with a clear message.
            try
            {
                _listener = (IFragmentListener<BaseFragment>)activity;
            }
            catch (InvalidCastException)
            {
                throw new InvalidCastException("Activity needs to implement IFragmentListener.");
            }
        }

        /// <summary>
        /// Called when an option menu is selected.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Called when the app back button is pressed.
        /// </summary>
        public virtual bool OnBackPressed()
        {
            return false;
        }

        /// <summary>
        /// Called when the fragment is resumed.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            if (_listener != null)
            {
                _listener.OnFragmentResumed(this);
            }
        }

        /// <summary>
        /// Called when the fragment is paused.
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// Called when the fragment is detached.
        /// </summary>
        public override void OnDetach()
        {
            _listener = null;

            base.OnDetach();
        }

        /// <summary>
        /// Navigates to the specified fragment.
        /// </summary>
        /// <param name="fragment">Fragment.</param>
        protected virtual void Navigate(BaseFragment fragment)
        {
            // The keys written here must stay in step with the reads in OnCreate.
            var args = new Bundle();

            if (_slice != null)
            {
                args.PutParcelable(BundleSlice, new SliceParcel(_slice));
            }

            if (_data != null)
            {
                args.PutFloat(TrimData.BundleScale, _data.Scale);
                args.PutFloat(TrimData.BundleOffset, _data.Offset);
                args.PutInt(TrimData.BundleX, _data.X);
                args.PutInt(TrimData.BundleY, _data.Y);
                args.PutInt(TrimData.BundleWidth, _data.Width);
                args.PutInt(TrimData.BundleHeight, _data.Height);
            }

            fragment.Arguments = args;

            if (_listener != null)
            {
                _listener.OnFragmentNavigation(fragment, true);
            }
        }

        /// <summary>
        /// Called when the fragments state is saved.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState)
        {
            if (_slice != null)
            {
                outState.PutParcelable(BundleSlice, new SliceParcel(_slice));
            }

            if (_data != null)
            {
                outState.PutFloat(TrimData.BundleScale, _data.Scale);
                outState.PutFloat(TrimData.BundleOffset, _data.Offset);
                outState.PutInt(TrimData.BundleX, _data.X);
                outState.PutInt(TrimData.BundleY, _data.Y);
                outState.PutInt(TrimData.BundleWidth, _data.Width);
                outState.PutInt(TrimData.BundleHeight, _data.Height);
            }

            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// Trim data.
        /// </summary>
        protected class TrimData
        {
            public const string BundleScale = "trimdata_scale";
            public const string BundleOffset = "trimdata_offset";
            public const string BundleX = "trimdata_x";
            public const string BundleY = "trimdata_y";
            public const string BundleWidth = "trimdata_width";
            public const string BundleHeight = "trimdata_height";

            /// <summary>
            /// Constructor.
            /// </summary>
            public TrimData()
            {
                Scale = 1.0f;
                Offset = 0.0f;
                X = 0;
                Y = 0;
                Width = 0;
                Height = 0;
            }

            /// <summary>
            /// Gets or sets the scale.
            /// </summary>
            /// <value>The scale.</value>
            public float Scale { get; set; }

            /// <summary>
            /// Gets or sets the offset.
            /// </summary>
            /// <value>The offset.</value>
            public float Offset { get; set; }

            /// <summary>
            /// Gets or sets the x.
            /// </summary>
            /// <value>The x.</value>
            public int X { get; set; }

            /// <summary>
            /// Gets or sets the y.
            /// </summary>
            /// <value>The y.</value>
            public int Y { get; set; }

            /// <summary>
            /// Gets or sets the width.
            /// </summary>
            /// <value>The width.</value>
            public int Width { get; set; }

            /// <summary>
            /// Gets or sets the height.
            /// </summary>
            /// <value>The height.</value>
            public int Height { get; set; }
        }
    }
}
