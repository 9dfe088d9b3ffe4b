/*
 * Shows an image for a sound clip above a dimmed loading layer with a spinner, and swaps the image
 * as a media player reports its state. Both children are built in OnAttachedToWindow, so
 * DefaultSource can be set earlier and is applied then, while OnPlayerPrepared and
 * OnPlayerCompleted need the view attached first. The handlers have the EventHandler signature, so
 * they can be subscribed directly to player events: prepared shows the play icon, and completed
 * restores the default image.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Dravevik.Views {
    [Preserve (AllMembers = true)]
    public class SoundPlayerView : FrameLayout {
        RelativeLayout              _loadingLayout;
        ImageView                   _imageView;
        Drawable                    _defaultSource;

        /// <summary>
        /// Constructor for creating from Java.
        /// </summary>
        /// <param name="context"></param>
        public SoundPlayerView (Context context) : base (context) {
        }

        /// <summary>
        /// Constructor for creating from XML.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        public SoundPlayerView (Context context, IAttributeSet attrs) : base (context, attrs, 0) {
        }

        /// <summary>
        /// Constructor for creating from XML.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        /// <param name="defStyle"></param>
        public SoundPlayerView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle) {
        }
        
        public Drawable DefaultSource
        {
            get { return _defaultSource; }
            // The drawable is applied at once when the image view exists; before the first attach
            // it is only stored, and OnAttachedToWindow applies it.
            set
            {
                _defaultSource = value;

                if (_imageView != null)
                {
                    _imageView.SetImageDrawable(DefaultSource);
                }
            }
        }

        /// <summary>
        /// Children are created anew on every attach, and the pair from an earlier attach removed.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            RemoveView(_loadingLayout);
            RemoveView(_imageView);

            ProgressBar spinner         = new ProgressBar(Context);
            spinner.LayoutParameters   = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent, GravityFlags.Center);
            spinner.Indeterminate       = true;
            spinner.Visibility          = ViewStates.Visible;

            _loadingLayout                 = new RelativeLayout(Context);
            _loadingLayout.LayoutParameters    = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent, GravityFlags.Center);
            // The loading layer starts hidden, and both player handlers also hide it.
            _loadingLayout.Visibility         = ViewStates.Invisible;
            _loadingLayout.SetBackgroundColor(Resources.GetColor(Resource.Color.transparent_black_20));
            _loadingLayout.AddView(spinner);

            _imageView                  = new ImageView(Context);
            _imageView.LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent, GravityFlags.Center);
            _imageView.SetBackgroundResource(Resource.Color.dark_blue);
            _imageView.SetScaleType (ImageView.ScaleType.CenterInside);
            // Padding is in pixels: 25 above and 25 below, none at the sides.
            _imageView.SetPadding(0, 25, 0, 25);

            if (_defaultSource != null)
            {
                _imageView.SetImageDrawable(_defaultSource);
            }

            // In a FrameLayout, later children are drawn on top, so the image view, added last,
            // sits above the loading layer.
            AddView(_loadingLayout);
            AddView(_imageView);
        }

        public void OnPlayerPrepared(object sender, EventArgs e) {
            _loadingLayout.Visibility = ViewStates.Invisible;
            // Once the player is ready, the play icon replaces the default source.
            _imageView.SetImageResource(Resource.Drawable.ic_play);
        }

        public void OnPlayerCompleted(object sender, EventArgs e) {
            _loadingLayout.Visibility = ViewStates.Invisible;
            // Restores the default image; if DefaultSource is null, the image view is cleared.
            _imageView.SetImageDrawable(_defaultSource);
        }
    }
}
