/*
 * Lets the user pick a point in a video by scrolling a strip of thumbnails, one per second for up
 * to the first 15 seconds, beneath a fixed selection window. The strip is built on attach.
 * Thumbnails are captured on a worker task, which starts after the first layout pass gives the
 * view a size, and again whenever Path is set once the strip exists. A 100 ms poll on the UI
 * thread, plus every touch, turns the scroll offset into seconds and raises TimeChanged. Each
 * fetch has its own token, which a new path, Cancel or detaching cancels.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Media;
using Android.Util;
using Android.Widget;

using Dravevik.Media;
using Dravevik.Shared;

namespace Dravevik.Widgets
{
	public class VideoFrameSeeker : FrameLayout, View.IOnTouchListener, ViewTreeObserver.IOnGlobalLayoutListener
	{
		private const int FramePadding = 2;
		private const int IntervalDelay = 100;
		private HorizontalScrollView _scrollView;
		private LinearLayout _container;
		private VideoFrameSeekerHandle _handle;
		private AspectRatioRelativeLayout _itemProgressBar;
		private Mixer _mixer;
		private string _path;
		private float _seconds;
		private bool _initialised;
		private CancellationTokenSource _cancellationToken;
		/// <summary>
		/// Raised by the poll or by a touch, and only when the position has moved by at least 0.1
		/// seconds since the last event.
		/// </summary>
		public event VideoFrameSeekerEventHandler TimeChanged;

		public class VideoFrameSeekerEventArgs : EventArgs
		{
			public float Seconds { get; set; }
		}

		public delegate void VideoFrameSeekerEventHandler (object sender, VideoFrameSeekerEventArgs e);

		public VideoFrameSeeker (Context context) : base (context)
		{
		}

		public VideoFrameSeeker (Context context, IAttributeSet attrs) : base (context, attrs, 0) 
		{
		}

		public VideoFrameSeeker (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		public string Path
		{
			get
			{
				return _path;
			}

			set
			{
				_path = value;

				// Before attach there is no container. OnGlobalLayout starts the fetch later
				// instead. A fetch still running for the previous path is cancelled first.
				if (_container != null) {
					if (_cancellationToken != null) {
						_cancellationToken.Cancel ();
					}

					_cancellationToken = new CancellationTokenSource ();
					var token = _cancellationToken.Token;

					Task.Run (() => 
					{
						FetchFrames (token);				
					}, token);

					RemoveCallbacks (OnInterval);
					OnInterval ();
				}
			}
		}	

		public float Duration { get; set; }

		public float Offset { get; set; }

		/// <summary>
		/// True while a single thumbnail capture is in progress on the fetch task; it is set and
		/// cleared around each capture, not around the whole fetch.
		/// </summary>
		public bool IsFFmpegRunning {
			get;
			private set;
		}

		public void Cancel ()
		{
			if (_cancellationToken != null) {
				_cancellationToken.Cancel ();
			}
		}

		protected override void OnAttachedToWindow ()
		{
			base.OnAttachedToWindow ();

			// A view attached again drops the strip it built before, so it is not shown twice.
			if (_scrollView != null) {
				base.RemoveView (_scrollView);
				base.RemoveView (_handle);
			}

			_mixer = new Mixer ();
			IsFFmpegRunning = false;

			_scrollView = new HorizontalScrollView (Context);
			_scrollView.LayoutParameters = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.Center);
			_scrollView.FillViewport = true;
			_scrollView.HorizontalScrollBarEnabled = false;
			_scrollView.SetOnTouchListener (this);

			_container = new LinearLayout (Context);
			_container.LayoutParameters = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
			_container.Orientation = Orientation.Horizontal;

			var progressBar = new ProgressBar (Context);
			progressBar.LayoutParameters = new FrameLayout.LayoutParams ((int) (25 * Resources.DisplayMetrics.Density), (int) (25 * Resources.DisplayMetrics.Density), GravityFlags.Center);

			_itemProgressBar = new AspectRatioRelativeLayout (Context);
			_itemProgressBar.LayoutParameters = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
			_itemProgressBar.SetPadding (0, 0, 0, 0);		
			_itemProgressBar.Stretch = AspectRatioRelativeLayout.StretchMode.Width;
			_itemProgressBar.OriginalWidth = 5;
			_itemProgressBar.OriginalHeight = 5;
			_itemProgressBar.AddView (progressBar);

			_handle = new VideoFrameSeekerHandle (Context);
			_handle.LayoutParameters = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent, GravityFlags.Center);

			_scrollView.AddView (_container);			
			base.AddView (_scrollView);
			base.AddView (_handle);

			// Frames cannot be sized until the view has a width and height, so the fetch waits for
			// the first global layout. _initialised makes that happen once per attach.
			ViewTreeObserver.AddOnGlobalLayoutListener (this);
			_initialised = false;
		}

		protected override void OnDetachedFromWindow ()
		{
			if (_cancellationToken != null) {
				_cancellationToken.Cancel ();				
			}

			RemoveCallbacks (OnInterval);
			base.OnDetachedFromWindow ();
		}

		public void OnGlobalLayout ()
		{
			if (!_initialised) {
				_initialised = true;

				if (_path != null) {
					if (_cancellationToken != null) {
						_cancellationToken.Cancel ();
					}

					_cancellationToken = new CancellationTokenSource ();
					var token = _cancellationToken.Token;

					Task.Run (() => 
					{
						FetchFrames (token);				
					}, token);

					// Starts polling the scroll position every 100 ms. The poll keeps posting
					// itself until the view is detached or a new path restarts it.
					RemoveCallbacks (OnInterval);
					OnInterval ();
				}
			}

			ViewTreeObserver.RemoveOnGlobalLayoutListener (this);
		}

		/// <summary>
		/// Reposts itself through PostDelayed, so only the RemoveCallbacks calls in Path,
		/// OnGlobalLayout and OnDetachedFromWindow stop it.
		/// </summary>
		private void OnInterval ()
		{
			UpdateScrollPosition ();
			PostDelayed (OnInterval, IntervalDelay);
		}

		private void UpdateScrollPosition ()
		{
			// Child 0 is the leading spacer, so child 1 is the first frame, or the progress item
			// before any frame has arrived, and its width stands for one second. With 150-pixel
			// frames and a ScrollX of 300, the position is 2.0 seconds.
			if (_container != null && _container.ChildCount >= 2) {
				var frameWidth = _container.GetChildAt (1).Width;
				var seconds = _scrollView.ScrollX / (float) frameWidth;

				if (Math.Abs (_seconds - seconds) >= 0.1f) {
					_seconds = seconds;
					TimeChanged?.Invoke (this, new VideoFrameSeekerEventArgs { Seconds = _seconds });				
				}
			}
		}

		public bool OnTouch (View sender, MotionEvent e)
		{
			UpdateScrollPosition ();
			return false;
		}

		private void FetchFrames (CancellationToken token)
		{
			var metadataRetriever = new MediaMetadataRetriever ();
			long durationSeconds;
			int rotation;
			// The duration metadata is in milliseconds and is cut to whole seconds, so a 9.8
			// second video yields 9 and frames 0 to 8. If either value is missing or not a number,
			// Parse throws and the fetch ends before the strip is touched; finally still releases
			// the retriever.
			try {
				metadataRetriever.SetDataSource (_path);

				var durationString = metadataRetriever.ExtractMetadata (MetadataKey.Duration);			
				durationSeconds = long.Parse (durationString) / 1000;
				rotation = int.Parse (metadataRetriever.ExtractMetadata (MetadataKey.VideoRotation));
			} finally {
				metadataRetriever.Release ();
			}

			// The spacer is as wide as the darkened margin the handle draws on each side, (Width -
			// 3 × Height) / 2, so at scroll 0 the first frame starts at the window's left edge.
			// For a 1080 by 100 view that margin is 390 pixels.
			var width = (Width - Height *  15 / 5) / 2;
			var spacer = new Space (Context);
			spacer.LayoutParameters = new FrameLayout.LayoutParams (width, 0);

			EnvironmentHelper.RunOnUIThread (() => 
			{
				// Clearing first drops the frames of an earlier path. The progress item is
				// appended last so that frames can be inserted before it.
				_container.RemoveAllViews ();
				_container.AddView (spacer);
				_container.AddView (_itemProgressBar);
			});

			// The loop checks this fetch's own cancellation once per frame, so a capture already
			// under way still finishes but is not added.
			for (var i = 0; i < Math.Min (durationSeconds, 15); i++) {
				if (token.IsCancellationRequested) {
					return;
				}

				IsFFmpegRunning = true;
				var thumbnailPath = Global.Cache.FetchPath (Storage.Cache.PackageGlobal, Storage.Cache.BundleSlices, i + ".png");

				// Each capture writes the frame at second i to a 75x75 PNG named by its index in
				// the cache folder, applying the rotation read from the metadata. A failed capture
				// leaves that second out of the strip.
				if (_mixer.CaptureThumbnail (_path, i, thumbnailPath, "75x75", rotation) == Mixer.SuccessResultCode) {
					var layout = new AspectRatioRelativeLayout (Context);
					layout.LayoutParameters = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
					layout.SetPadding (0, 0, 0, 0);
					layout.Stretch = AspectRatioRelativeLayout.StretchMode.Width;
					layout.OriginalWidth = 5;
					layout.OriginalHeight = 5;

					var imageView = new ImageView (Context);
					imageView.LayoutParameters = new FrameLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
					imageView.SetImageBitmap (BitmapFactory.DecodeFile (thumbnailPath));
					imageView.SetScaleType (ImageView.ScaleType.CenterCrop);
					layout.AddView (imageView);

					EnvironmentHelper.RunOnUIThread (() => 
					{
						if (!token.IsCancellationRequested) {
							// Inserting at ChildCount - 1 keeps the progress item last. The token
							// check drops frames that arrive after a newer fetch has cleared the
							// strip.
							_container.AddView (layout, _container.ChildCount - 1);
						}
					});
				}

				IsFFmpegRunning = false;
			}

			// A cancelled fetch returns before this point, so only a completed strip swaps the
			// progress item for a trailing spacer that lets the last frame scroll into the window.
			spacer = new Space (Context);
			spacer.LayoutParameters = new FrameLayout.LayoutParams (width, 0);

			EnvironmentHelper.RunOnUIThread (() => 
			{
				_container.RemoveView (_itemProgressBar);
				_container.AddView (spacer);
			});			
		}

		/// <summary>
		/// Overlay drawn above the strip. It darkens everything outside a centred window three
		/// times the view's height wide and marks each edge of that window with a bar BorderSize dp
		/// wide on its outer side.
		/// </summary>
		private class VideoFrameSeekerHandle : View
		{
			private const int BorderSize = 3;
			private Paint _paint;
			private Paint _borderPaint;
			private int _borderSize;

			public VideoFrameSeekerHandle (Context context) : base (context)
			{

			}

			protected override void OnAttachedToWindow ()
			{
				base.OnAttachedToWindow ();
				SetWillNotDraw (false);

				_paint = new Paint ();
				_paint.Color = Color.Black;
				_paint.Alpha = 150;

				_borderPaint = new Paint ();
				_borderPaint.Color = Color.ParseColor ("#ED5E42");

				_borderSize = (int) (BorderSize * Resources.DisplayMetrics.Density);
			}		

			protected override void OnDraw (Canvas canvas)
			{
				var width = Height * 15 / 5;
				var offset = (Width - width) / 2;

				canvas.DrawRect (0, 0, offset, Height, _paint);
				canvas.DrawRect (offset - _borderSize, 0, offset, Height, _borderPaint);

				canvas.DrawRect (width + offset, 0, width + offset * 2, Height, _paint);
				canvas.DrawRect (width + offset, 0, width + offset + _borderSize, Height, _borderPaint);
			}
		}
	}
}
