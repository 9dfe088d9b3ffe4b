using System;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Dravevik.Widgets {
	/// <summary>
	/// A hold of 250 ms or more raises VideoCaptureStarted. A stop is raised once at least 4500 ms
	/// have passed.
	/// </summary>
	public class RecordButton : Button {
		/// How long to enter a pressed state before starting the video capture.
		private const int PressedElapsed = 250; // ms

		/// How often to check if the PressedElapsed has been exceeded.
		private const int PressedElapsedInterval = 50; // ms

		/// How long to register a minimum video capture.
		private const int MinimumRecordLength = 4500; // ms

		private DateTime _pressedAt;
		private DateTime _capturedAt;
		private bool _triggered;

		public event EventHandler VideoCaptureStarted;
		public event EventHandler VideoCaptureStopped;
		public event EventHandler ImageCapture;

		#region Constructors
		/// <summary>
		/// Initializer.
		/// </summary>
		public RecordButton(Context context) : base(context) {
		}

		/// <summary>
		/// Initializer.
		/// </summary>
		public RecordButton(Context context, IAttributeSet attrs) : base(context, attrs) {
		}

		/// <summary>
		/// Initializer.
		/// </summary>
		public RecordButton(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
		}
		#endregion

		/// <summary>
		/// Checks if the button is in an active state.
		/// </summary>
		public bool IsActive {
			get { return Pressed; }
		}

		/// <summary>
		/// Handler for when a press event is captured.
		/// </summary>
		public override bool OnTouchEvent (MotionEvent e) {
			switch (e.ActionMasked) {
				// Start a timer for the video capture
				case MotionEventActions.Down: 
					// A Down is ignored while a capture has already been triggered.
					if (!_triggered) {
						Pressed = true;
						_pressedAt = DateTime.Now;

						// Setup state
						_triggered = false;

						// Start the video capture check
						PostDelayed (() => {
							OnPressedElapsed();
						}, PressedElapsedInterval);
					}

					break;

				// Release stops the video capture on a long press.
				case MotionEventActions.Up:
				case MotionEventActions.Cancel:
				case MotionEventActions.Outside:
					Pressed = false;

					// Check if the video capture is in progress
					if ((DateTime.Now.Subtract (_pressedAt).TotalMilliseconds > PressedElapsed)) {
						// Check that enough capture has been made, otherwise discard it
						if (DateTime.Now.Subtract (_pressedAt).TotalMilliseconds >= MinimumRecordLength) {
							if (VideoCaptureStopped != null) { 
								VideoCaptureStopped (this, null);
							}
							_triggered = false;
						}
					} else if (ImageCapture != null) {
						ImageCapture (this, EventArgs.Empty);
					}

					break;
			}

			// Returning true consumes every event, so Up and Cancel still reach this view.
			return true;
		}

		/// <summary>
		/// Handle the state changes when the pressed elapsed time is exceeded.
		/// </summary>
		private void OnPressedElapsed() {
			// A press released before it became a recording was a picture: stop checking.
			if (!_triggered && !IsActive) {
				return;
			}

			if (!_triggered && DateTime.Now.Subtract (_pressedAt).TotalMilliseconds >= PressedElapsed) {
				// START CHECK
				if (VideoCaptureStarted != null) {
					VideoCaptureStarted (this, null);
				}

				_capturedAt = DateTime.Now;
				_triggered = true;
			}

			// Stop video capture
			if (_triggered && !IsActive) {
				// TotalSeconds times 1000 gives milliseconds, the same unit as
				// MinimumRecordLength.
				var diff = DateTime.Now.Subtract (_capturedAt).TotalSeconds * 1000;
				if (diff >= MinimumRecordLength) {
					// STOP CHECK
					if (VideoCaptureStopped != null) {
						VideoCaptureStopped (this, null);
					}
					_triggered = false;

					return;
				}

			}

			// Recall
			PostDelayed (() => {
				OnPressedElapsed();
			}, PressedElapsedInterval);
		}
	}
}
