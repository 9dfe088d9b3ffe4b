/*
 * Sizes a frame layout to a fixed width-to-height ratio, which is 16:9 unless it is set in code or
 * by layout attributes. The measure pass takes one side from the parent's spec and derives the
 * other. When IsAlwaysMeasuring is off, the first nonzero result is cached and reused until the
 * ratio changes.
 */
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using Dravevik.Utils;
using Math = System.Math;

namespace Dravevik.Widgets
{
	[Preserve]
	public class AspectRatioRelativeLayout : FrameLayout
	{
		public enum StretchMode
		{
			Width,
			Height
		}

		// Whether the view has measured itself.
		private bool _measured;
		private int _width;
		private int _height;
		private int _originalWidth;
		private int _originalHeight;

		public AspectRatioRelativeLayout(Context context) : base (context)
		{
			OriginalWidth = 16;
			OriginalHeight = 9;
			IsAlwaysMeasuring = true;
		}

		public AspectRatioRelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Setup(attrs, 0);
		}

		public AspectRatioRelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			Setup(attrs, defStyle);
		}

		public int OriginalWidth
		{
			get { return _originalWidth; }
			set 
			{	
				_originalWidth = value;
				// Changing either side of the ratio drops the cached size, so the next measure
				// recomputes it.
				_measured = false;
			}
		}
		public int OriginalHeight
		{
			get { return _originalHeight; }
			set 
			{	
				_originalHeight = value;
				_measured = false;
			}
		}

		public StretchMode Stretch { get; set; }

		public bool IsAlwaysMeasuring { get; set; }

		private void Setup (IAttributeSet attrs, int defStyle)
		{
			TypedArray a = Context.Theme.ObtainStyledAttributes(attrs, Resource.Styleable.AspectRatioRelativeLayout, defStyle, 0);

			OriginalWidth = a.GetInt(Resource.Styleable.AspectRatioRelativeLayout_OriginalWidth, 16);
			OriginalHeight = a.GetInt(Resource.Styleable.AspectRatioRelativeLayout_OriginalHeight, 9);

			Stretch = EnumHelper.Parse<StretchMode>(a.GetString(Resource.Styleable.AspectRatioRelativeLayout_StretchMode));
			IsAlwaysMeasuring = a.GetBoolean(Resource.Styleable.AspectRatioRelativeLayout_AlwaysMeasure, true);
		}

		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			// Reuses the last nonzero size as exact specs and ignores the parent's current specs.
			if (!IsAlwaysMeasuring && _measured) 
			{
				base.OnMeasure (
					MeasureSpec.MakeMeasureSpec (_width, MeasureSpecMode.Exactly),
					MeasureSpec.MakeMeasureSpec (_height, MeasureSpecMode.Exactly)
				);
				return;
			}

			// Only the sizes are read; the spec modes are ignored.
			int width = MeasureSpec.GetSize(widthMeasureSpec);
			int height = MeasureSpec.GetSize(heightMeasureSpec);

			// Width mode derives the width: a height of 900 at 16:9 gives 1600. Otherwise the
			// height is derived: a width of 1080 gives 607, as integer division drops the 0.5.
			if (Stretch == StretchMode.Width)
			{
				// Measure the width, and then calculate the required height
				width = height * OriginalWidth / OriginalHeight;
			}
			else
			{
				// Measure the height, then calculate the required width
				height = width * OriginalHeight / OriginalWidth;
			}

			// Avoid an error when a height or width of 0 is returned
			if (width > 0 && height > 0) {
				// Remember the measured size for next time around
				_measured = true;
				_width = width;
				_height = height;
			}

			// The computed size is always passed on as exact specs, zero included, even when it is
			// not cached.
			base.OnMeasure(
				MeasureSpec.MakeMeasureSpec (width, MeasureSpecMode.Exactly),
				MeasureSpec.MakeMeasureSpec (height, MeasureSpecMode.Exactly)
			);
		}
	}
}
