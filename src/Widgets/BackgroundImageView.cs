using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using Dravevik.Shared;
using Dravevik.Utils;
using Math = System.Math;
using Path = System.IO.Path;
using Object = Java.Lang.Object;

namespace Dravevik.Widgets
{
	[Preserve]
	public class BackgroundImageView : ImageView
	{
		// HACK - the memory manager has no way to notify what images should be cached and what images should not, so this makes
		// sure that if another attempt is made to cache an image when we are still creating it, it will be skipped. This will also need to be
		// wrapped in a FileAccess semaphore, for the time being, it probably won't be necessary
		private static readonly Dictionary<string, Bitmap> __buildingCache = new Dictionary<string, Bitmap>(); 

		private Drawable _defaultSource;
		private string _path;
		private Func<Bitmap> _source;
		private int _thumbnailWidth;
		private int _thumbnailHeight;

		private string _previousPath;

		// This ensures that the task in the scheduler are cancelled immediately
		private CancellationTokenSource _cancellationToken = new CancellationTokenSource();

		public BackgroundImageView (Context context) : base (context) {}
		
		public BackgroundImageView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Setup(attrs, 0);
		}

		public BackgroundImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			Setup(attrs, defStyle);
		}

		/// <summary>
		/// At most two thumbnail loads run at once for all views.
		/// </summary>
		private static readonly ParallelTaskScheduler __scheduler = new ParallelTaskScheduler(2);

		public Drawable DefaultSource
		{
			get { return _defaultSource; }
			set { 
				_defaultSource = value;
				if (_path == null)
					SetImageDrawable(_defaultSource);
			}
		}

		public string Path
		{
			get { return _path; }
			set { _path = value; }
		}
			
		public Func<Bitmap> Source
		{
			get { return _source; }
			set
			{
				// Cancels a not-yet-started fetch; one already running still completes, but sets
				// its bitmap only if the view still shows its path.
				if (_cancellationToken != null)
					_cancellationToken.Cancel();
				_source = value;

				_cancellationToken = new CancellationTokenSource();
				__scheduler.Factory.StartNew(() => 
				{
					FetchSource();
				}, _cancellationToken.Token);

				// If it has already displayed the previous background and the new background changes, it should
				// display the default image while awaiting the new one.
				if (_previousPath != null && _path != _previousPath && _defaultSource != null && ((App)Android.App.Application.Context.ApplicationContext).Activity != null)
				{
					((App)Android.App.Application.Context.ApplicationContext).Activity.RunOnUiThread(() =>
					{
						SetImageDrawable(_defaultSource);
					});
				}
			}
		}

		public int ThumbnailWidth
		{
			// Zero means use the measured size of the view.
			get { return _thumbnailWidth == 0 ? MeasuredWidth : _thumbnailWidth; }
			set { _thumbnailWidth = value; }
		}

		public int ThumbnailHeight
		{
			get { return _thumbnailHeight == 0 ? MeasuredHeight : _thumbnailHeight; }
			set { _thumbnailHeight = value; }
		}

		public float ThumbnailScale { get; set; }

		private void Setup (IAttributeSet attrs, int defStyle)
		{
			TypedArray a = Context.Theme.ObtainStyledAttributes(attrs, Resource.Styleable.BackgroundImageView, defStyle, 0);

			_defaultSource = a.GetDrawable(Resource.Styleable.BackgroundImageView_DefaultSource);
			a.Recycle();
		}

		protected override void OnAttachedToWindow()
		{
			base.OnAttachedToWindow();

			// Force the default image to be set once the view has been attached
			if (_defaultSource != null) SetImageDrawable(DefaultSource);
		}

		protected override void OnDetachedFromWindow()
		{
			// Recycling before detaching frees the bitmap and takes it off the view; _previousPath
			// is cleared so the same path reloads when the view returns.
			RecycleView();
			base.OnDetachedFromWindow();
		}

		public void RecycleView()
		{
			// If it is a bitmap currently being built, do not recycle, but still return
			BitmapDrawable drawable = Drawable as BitmapDrawable;
			if (drawable != null && drawable.Bitmap != null && !drawable.Bitmap.IsRecycled && !__buildingCache.ContainsValue(drawable.Bitmap))
			{
				drawable.Bitmap.Recycle();
				SetImageDrawable(_defaultSource);
			}
			
			_previousPath = null;

			EnvironmentHelper.PrintMemoryUsage();
		}
			
		private void FetchSource()
		{
			string path = Path;

			// If the current source is the same as the last, don't bother reloading. This effectively disables caching, but makes it
			// so the current image is kept in memory until it changes, as opposed to disposed of and requeued
			if (_previousPath != null && path == _previousPath)
				return;

			EnvironmentHelper.PrintMemoryUsage();

			Bitmap bitmap = null;

			// If the source is found on disk, load it
			if (path != null)
			{
				// An entry being built is shared instead of decoded again.
				if (__buildingCache.ContainsKey(path))
				{
					bitmap = __buildingCache[path];
				}
				else if (Global.Cache.Exists(Storage.Cache.PackageGlobal, Storage.Cache.BundleThumbnails, path + ".png"))
				{
					using (Stream fs = Global.Cache.Fetch(Storage.Cache.PackageGlobal, Storage.Cache.BundleThumbnails, path + ".png"))
					{
						bitmap = BitmapFactory.DecodeStream(fs);							
					}
				}
			}

			// If the file was not found on disk, build it from the source
			if (bitmap == null) bitmap = _source();
			EnvironmentHelper.PrintMemoryUsage();
			// Recorded even when the bitmap is null, so a failed build of this path is not
			// retried; a fetch overtaken by a new path records nothing.
			if (path == _path)
				_previousPath = path;

			// Apply the result
			if (bitmap != null) 
			{
				if (((App)Android.App.Application.Context.ApplicationContext).Activity != null) {
					((App)Android.App.Application.Context.ApplicationContext).Activity.RunOnUiThread (() => {
						
						if (bitmap != null && path == _path)
							SetImageBitmap (bitmap);
					});
				}

				Console.WriteLine ("Cache Size: {0}", __buildingCache.Count);
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (disposing)
			{
				_cancellationToken.Dispose();

				if (_defaultSource != null)
					_defaultSource.Dispose();

				_source = null;
			}
		}
	}
}
