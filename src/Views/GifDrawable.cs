/*
 * Plays an animated GIF, decoded into an Android Movie, as a Drawable. Draw picks the frame from
 * the time elapsed since the first draw. Start schedules OnFrameSchedule, which reschedules itself
 * and invalidates the drawable, so Draw keeps running until Stop unschedules it.
 */
using System.IO;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;

namespace Dravevik.Views
{
	public class GifDrawable : Drawable, IAnimatable
	{
		private const int FrameDuration = 0;
		private Movie _movie;
		private int _offset;
		private bool _running;

		public GifDrawable(Stream stream)
		{
			_movie = Movie.DecodeStream(stream);
		}

		public bool IsRunning
		{
			get
			{
				return _running;
			}
		}

		public override int Opacity
		{
			get
			{
				return Color.Transparent.A;
			}
		}

		public override void Draw(Canvas canvas)
		{
			canvas.DrawColor(Color.Transparent);
			var now = (int)SystemClock.UptimeMillis();
			var duration = _movie.Duration();
			// The offset is set on the first frame, so the animation starts at its beginning.
			if (_offset == 0)
			{
				_offset = now;
			}
			// Wraps elapsed time into the loop: with duration 1000, offset 5000 and now 7250,
			// (7250 - 5000) % 1000 = 250 ms. A zero duration stays on time 0, which avoids a
			// modulo by zero.
			var relTime = duration > 0 ? (now - _offset) % duration : 0;
			_movie.SetTime(relTime);
			_movie.Draw(canvas, 0, 0);
		}

		public void Start()
		{
			// The guard keeps a second Start from adding another self-rescheduling callback.
			if (!IsRunning)
			{
				_running = true;
				ScheduleSelf(OnFrameSchedule, SystemClock.UptimeMillis());
				InvalidateSelf();
			}
		}

		public void Stop()
		{
			if (IsRunning)
			{
				UnscheduleSelf(OnFrameSchedule);
				_running = false;
			}
		}

		public override void SetAlpha(int alpha)
		{
		}

		public override void SetColorFilter(ColorFilter cf)
		{
		}

		private void OnFrameSchedule()
		{
			// Reschedules at the current uptime with no delay, so a new frame is requested on
			// every pass until Stop.
			ScheduleSelf(OnFrameSchedule, SystemClock.UptimeMillis());
			InvalidateSelf();
		}
	}
}
