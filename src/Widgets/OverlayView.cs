/*
 * Draws a framing guide: the view is darkened above and below a vertically centred band whose
 * height is 9/16 of the width, and the band is split into a 3 by 3 grid of faint outlines.
 */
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
	public class OverlayView : View
	{
		private Paint _paint;
		private Paint _guidePaint;

		public OverlayView (Context context) : base (context)
		{
		}

		public OverlayView (Context context, IAttributeSet attrs) : base (context, attrs)
		{
		}

		public OverlayView (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
		}

		protected override void OnAttachedToWindow ()
		{
			base.OnAttachedToWindow ();
			SetWillNotDraw (false);

			// The paints are created on attach, so OnDraw relies on the view being attached first.
			_paint = new Paint ();
			_paint.Color = Color.Black;
			_paint.Alpha = 150;

			_guidePaint = new Paint ();
			_guidePaint.Color = Color.White;
			_guidePaint.Alpha = 127;
			_guidePaint.SetStyle (Paint.Style.Stroke);
		}	

		protected override void OnDraw (Canvas canvas)
		{
			// For a 1080 by 1920 view the band is 607 pixels high, offset is 656, and each cell is
			// 360 by 202 pixels.
			var height = Width * 9 / 16;
			var offset = (Height - height) / 2;
			const int gridSize = 3;
			var itemWidth = Width / gridSize;
			var itemHeight = height / gridSize;

			canvas.DrawRect (0, 0, Width, offset, _paint);

			for (var i = 0; i < gridSize; i++) {			
				for (var j = 0; j < gridSize; j++) {
					var x = i * itemWidth;
					var y = j * itemHeight + offset;

					canvas.DrawRect (1 + x, 1 + y, x + itemWidth, y + itemHeight, _guidePaint);
				}
			}

			canvas.DrawRect (0, offset + height, Width, offset * 2 + height, _paint);
		}
	}
}
