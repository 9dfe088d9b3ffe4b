/*
 * Plays a video from a path in a TextureView, layered under a loading overlay and, unless controls
 * are hidden, a thumbnail layer with a play button. The child views are rebuilt on every attach,
 * and any stored ThumbnailPath and Path are then applied again, because both setters only act once
 * the views exist. Setting Path creates a new muted MediaPlayer, whose Prepared, Info and
 * Completion events then decide which layers are visible. Touching the video and tapping the play
 * button switch between Resume and Pause, and detaching releases the player.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Media;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Android.Net;

using Dravevik.Shared;
using Dravevik.Utils;

namespace Dravevik.Widgets
{
	[Preserve]
	public class VideoTextureView : AspectRatioRelativeLayout
	{
		private RelativeLayout _loadingLayout;
		private RelativeLayout _thumbnailLayout;
		private BackgroundImageView _thumbnailImageView;
		private MediaPlayer _mediaPlayer;
		private TextureView _videoView;
		private string _path;
		private string _thumbnailPath;

		public VideoTextureView (Context context) : base (context)
		{
		}

		public VideoTextureView (Context context, IAttributeSet attrs) : base (context, attrs, 0) 
		{
		}

		public VideoTextureView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public MediaPlayer MediaPlayer {
			get {
				return _mediaPlayer;
			}
		}

		public TextureView VideoView {
			get {
				return _videoView;
			}
		}

		public bool AutoPlay {
			get;
			set;
		}

		public virtual string Path {
			get { return _path; }
			set  {
				_path = value;

				// Before attach, _videoView is null, so the path is only stored;
				// OnAttachedToWindow sets it again.
				if (_path != null && _videoView != null) {
					Console.WriteLine ("Creating MediaPlayer for {0}.", _path);

					// A player made for an earlier path is released before it is replaced.
					if (_mediaPlayer != null) {
						_mediaPlayer.Release ();
						_mediaPlayer = null;
					}

					// If Create throws, the failure is only logged and _mediaPlayer stays null, so
					// the loading overlay stays up and no playback events are hooked.
					try {
						_mediaPlayer = MediaPlayer.Create (Context, Android.Net.Uri.Parse (_path));
					} catch (Exception) {
						Console.WriteLine ("Failed to create MediaPlayer for {0}.", _path);
					}

					if (_mediaPlayer != null) {
						// When the texture is not yet available, OnSurfaceTextureAvailable sets
						// the surface later.
						if (_videoView != null && _videoView.IsAvailable) {
							_mediaPlayer.SetSurface (new Surface (_videoView.SurfaceTexture));						
						}

						_mediaPlayer.SetVolume (0, 0);
						_mediaPlayer.Prepared += OnVideoPrepared;
						_mediaPlayer.Info += OnVideoInformation;
						_mediaPlayer.Completion += OnVideoCompleted;
					}
				}
			}	
		}

		public bool IsHidingControls {
			get ;
			set ;
		}

		public string ThumbnailPath { 
			get {
				return _thumbnailPath; 
			} 
			set {
				_thumbnailPath = value;

				// Both layers exist only after an attach with controls shown; before that the
				// value is just stored. _thumbnailPath must not be null here, because Replace is
				// called on it.
				if (_thumbnailLayout != null && _thumbnailImageView != null) {
					_thumbnailImageView.Path = _thumbnailPath.Replace (".png", string.Empty);
					// The source decodes with 1024 and 576 as arguments and waits on the decode's
					// Result each time it is invoked.
					_thumbnailImageView.Source = () => BitmapHelper.DecodeBitmap (_thumbnailPath, 1024, 576).Result;
				}
			}
		}

		/// <summary>
		/// Needs a player: before Path has created one, or after Release, _mediaPlayer is null and
		/// this call throws. The visibility changes go through App.Activity's RunOnUiThread, so the
		/// method can be called from any thread.
		/// </summary>
		public void Resume (int offset = -1)
		{
			_mediaPlayer.Start ();

			((App) Context.ApplicationContext).Activity.RunOnUiThread (() => {
				_videoView.Visibility = ViewStates.Visible;

				if (_thumbnailLayout != null) {
					_thumbnailLayout.Visibility = ViewStates.Invisible;
				}
			});
		}

		/// <summary>
		/// Shows the thumbnail layer and its play button again and hides the loading overlay; like
		/// Resume, it needs a live player.
		/// </summary>
		public void Pause ()
		{
			_mediaPlayer.Pause ();

			((App) Context.ApplicationContext).Activity.RunOnUiThread (() => {
				_videoView.Visibility = ViewStates.Visible;

				if (_thumbnailLayout != null) {
					_thumbnailLayout.Visibility = ViewStates.Visible;
				}

				_loadingLayout.Visibility = ViewStates.Invisible;
			});
		}

		public void Release ()
		{
			_mediaPlayer.Release ();
			_mediaPlayer = null;
		}

		protected override void OnAttachedToWindow ()
		{
			base.OnAttachedToWindow ();

			// A view attached again drops the children it built before, so they are not shown twice.
			base.RemoveView (_thumbnailLayout);
			base.RemoveView (_loadingLayout);
			base.RemoveView (_videoView);

			var layoutParams = new RelativeLayout.LayoutParams ((int) (Resources.DisplayMetrics.Density * 50), (int) (Resources.DisplayMetrics.Density * 50));
			layoutParams.AlignWithParent = true;
			layoutParams.AddRule (LayoutRules.CenterInParent);
			var progressBar = new ProgressBar (Context);
			progressBar.LayoutParameters = layoutParams;
			progressBar.Indeterminate = true;
			progressBar.Visibility = ViewStates.Visible;

			_loadingLayout = new RelativeLayout (Context);
			_loadingLayout.LayoutParameters = new FrameLayout.LayoutParams (FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.Center);
			_loadingLayout.Visibility = ViewStates.Visible;
			_loadingLayout.SetBackgroundColor (Resources.GetColor (Resource.Color.Overlay));
			_loadingLayout.AddView (progressBar);

			// With IsHidingControls set before the first attach, no thumbnail layer or play button
			// is built and _thumbnailLayout stays null, which is why every later use checks it.
			if (!IsHidingControls) {
				layoutParams = new RelativeLayout.LayoutParams ((int) (Resources.DisplayMetrics.Density * 40), (int) (Resources.DisplayMetrics.Density * 40));
				layoutParams.AlignWithParent = true;
				layoutParams.AddRule (LayoutRules.CenterInParent);
				var imageViewContent = new ImageView (Context);
				imageViewContent.LayoutParameters = layoutParams;
				imageViewContent.Click += OnThumbnailLayoutClicked;
				imageViewContent.SetBackgroundResource (Resource.Color.Overlay);

				imageViewContent.SetImageResource (Resource.Drawable.Play);
				imageViewContent.SetScaleType (ImageView.ScaleType.CenterInside);
				imageViewContent.SetPadding (5, 0, 0, 0);				

				// The 40 dp play icon sits centred in a 50 dp round overlay; both take the click
				// and resume playback.
				layoutParams = new RelativeLayout.LayoutParams ((int) (Resources.DisplayMetrics.Density * 50), (int) (Resources.DisplayMetrics.Density * 50));
				layoutParams.AlignWithParent = true;
				layoutParams.AddRule (LayoutRules.CenterInParent);
				var layoutContent = new RelativeLayout (Context);				
				layoutContent.LayoutParameters = layoutParams;
				layoutContent.Click += OnThumbnailLayoutClicked;
				layoutContent.SetBackgroundResource (Resource.Drawable.RoundOverlay);
				layoutContent.AddView (imageViewContent);

				_thumbnailImageView = new BackgroundImageView (Context);
				_thumbnailImageView.LayoutParameters = new FrameLayout.LayoutParams (FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.Center);
				_thumbnailImageView.SetBackgroundColor (Color.Transparent);
				_thumbnailImageView.ThumbnailScale = 0.5f;

				_thumbnailLayout = new RelativeLayout (Context);
				_thumbnailLayout.LayoutParameters = new FrameLayout.LayoutParams (FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.Center);
				_thumbnailLayout.Visibility = ViewStates.Gone;
				_thumbnailLayout.SetBackgroundColor (Color.Transparent);
				_thumbnailLayout.AddView (_thumbnailImageView);
				_thumbnailLayout.AddView (layoutContent);

				base.AddView (_thumbnailLayout);
			}

			base.AddView (_loadingLayout);

			_videoView = new TextureView (Context);
			_videoView.LayoutParameters =  new FrameLayout.LayoutParams (FrameLayout.LayoutParams.MatchParent, FrameLayout.LayoutParams.MatchParent, GravityFlags.Center);
			_videoView.Touch += OnVideoTouch;
			_videoView.SurfaceTextureAvailable += OnSurfaceTextureAvailable;
			// Index 0 puts the video below the thumbnail layer and the loading overlay, which
			// cover it until playback events hide them.
			base.AddView (_videoView, 0);

			if (_thumbnailPath != null) {
				ThumbnailPath = _thumbnailPath;
			}

			if (_path != null) {
				Path = _path;
			}
		}

		protected override void OnDetachedFromWindow ()
		{
			base.OnDetachedFromWindow ();

			if (_mediaPlayer != null) {
				_mediaPlayer.Release ();
				_mediaPlayer = null;
			}
		}

		private void OnSurfaceTextureAvailable (object sender, TextureView.SurfaceTextureAvailableEventArgs e)
		{
			if (_mediaPlayer != null) {
				_mediaPlayer.SetSurface (new Surface (e.Surface));
			}
		}

		private void OnVideoTouch (object sender, View.TouchEventArgs e)
		{
			if (_mediaPlayer != null) {
				// A playing video is paused by touch only when controls are shown, while a stopped
				// one always resumes. Handled stays false so the touch still reaches other
				// listeners.
				if (_mediaPlayer.IsPlaying) {				
					if (!IsHidingControls) {
						Pause ();
					}
				} else {
					Resume ();
				}
			}

			e.Handled = false;
		}

		private void OnThumbnailLayoutClicked (object sender, EventArgs e)
		{			
			Resume ();
		}

		/// <summary>
		/// Prepared starts playback muted straight away; whether playback continues is settled when
		/// the first frame renders.
		/// </summary>
		private void OnVideoPrepared (object sender, EventArgs e)
		{
			_videoView.Visibility = ViewStates.Visible;
			_loadingLayout.Visibility = ViewStates.Invisible;
			if (_thumbnailLayout != null) {
				_thumbnailLayout.Visibility = ViewStates.Visible;
			}

			_mediaPlayer.SetVolume (0, 0);
			_mediaPlayer.Start ();
		}

		private void OnVideoInformation (object sender, MediaPlayer.InfoEventArgs e)
		{
			// On the first rendered frame, the video is rewound to 0 and unmuted. With AutoPlay it
			// keeps playing and the thumbnail layer is hidden; otherwise it pauses on the first
			// frame with the thumbnail layer and play button on top.
			if (e.What == MediaInfo.VideoRenderingStart) {
				_loadingLayout.Visibility = ViewStates.Invisible;

				if (AutoPlay) {					
					_mediaPlayer.SeekTo (0);
					_mediaPlayer.SetVolume (1, 1);

					((App) Context.ApplicationContext).Activity.RunOnUiThread (() => {
						_videoView.Visibility = ViewStates.Visible;

						if (_thumbnailLayout != null) {
							_thumbnailLayout.Visibility = ViewStates.Invisible;
						}
					});
				} else {					
					_mediaPlayer.SeekTo (0);
					_mediaPlayer.Pause ();
					_mediaPlayer.SetVolume (1, 1);

					((App) Context.ApplicationContext).Activity.RunOnUiThread (() => {						
						_videoView.Visibility = ViewStates.Visible;

						if (_thumbnailLayout != null) {
							_thumbnailLayout.Visibility = ViewStates.Visible;
						}
					});
				}
			}
		}

		/// <summary>
		/// After playback ends, the video layer is hidden and the thumbnail layer with its play
		/// button is shown, from which Resume starts playback again.
		/// </summary>
		private void OnVideoCompleted (object sender, EventArgs e)
		{
			((App) Context.ApplicationContext).Activity.RunOnUiThread (() => {
				if (_thumbnailLayout != null) {
					_thumbnailLayout.Visibility = ViewStates.Visible;
				}
				_loadingLayout.Visibility = ViewStates.Invisible;
				_videoView.Visibility = ViewStates.Invisible;
			});
		}
	}
}
