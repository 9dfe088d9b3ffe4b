using System;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Hardware;
using Android.Util;
using Android.Views;
using Java.IO;
using Camera = Android.Hardware.Camera;

namespace Dravevik.Widgets {
	/// <summary>
	/// The camera opens only once the view is attached and its surface exists, on whichever of the
	/// two events comes second.
	/// </summary>
	public class CameraView : SurfaceView, ISurfaceHolderCallback {
		private ISurfaceHolder _holder;
		private Camera _camera;
		private CameraFacing _direction;

		private bool _viewAttached;
		private bool _surfaceCreated;

		#region Constructors
		/// <summary>
		/// Initializer.
		/// </summary>
		public CameraView(Context context) : base(context) {
		}

		/// <summary>
		/// Initializer.
		/// </summary>
		public CameraView(Context context, IAttributeSet attrs) : base(context, attrs) {
		}

		/// <summary>
		/// Initializer.
		/// </summary>
		public CameraView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
		}
		#endregion

		/// <summary>
		/// Gets the current camera.
		/// </summary>
		public Camera Camera {
			get { return _camera; }
		}

		/// <summary>
		/// Gets the current camera direction.
		/// </summary>
		public CameraFacing Direction {
			get { return _direction; }
		}

		#region Methods

		/// <summary>
		/// Register for the surface callbacks.
		/// </summary>
		public void SetupCamera () {
			// Surface callbacks arrive only after this registration. SurfaceDestroyed removes it,
			// so this runs again on every OnResume.
			_holder = Holder;
			_holder.AddCallback (this);
		}

		/// <summary>
		/// Open the camera and set the surface.
		/// </summary>
		private void OnSetupCamera () {
			// Release first
			if (_camera != null) {
				_camera.StopPreview ();
				_camera.Release ();
				_camera = null;
			}

			// Create camera
			try {
				_camera = Camera.Open ((int) _direction);

				// Setup parameters
				Camera.Parameters p = _camera.GetParameters ();
				p.SetRotation (0);

				// Focus mode
				if (p.SupportedFocusModes.Contains ("continuous-video")) {
					p.FocusMode = "continuous-video";
				} else if (p.SupportedFocusModes.Contains ("auto")) {
					p.FocusMode = "auto";
				} else if (p.SupportedFocusModes.Contains ("continuous-picture")) {
					p.FocusMode = "continuous-picture";
				}

				// The preview is turned 90 degrees for portrait. Parameters and the display must
				// be set before StartPreview.
				_camera.SetDisplayOrientation (90);
				_camera.SetParameters (p);
				_camera.SetPreviewDisplay (_holder);
				_camera.StartPreview ();
			} catch (Java.Lang.Exception ex) {
				// Failures are only printed, so Camera can be null afterwards and callers must
				// check it.
				ex.PrintStackTrace ();
			}
		}

		public void SwitchCamera () {
			if (_direction == CameraFacing.Back) {
				_direction = CameraFacing.Front;
				OnSetupCamera ();
			} else {
				_direction = CameraFacing.Back;
				OnSetupCamera ();
			}
		}

		/// <summary>
		/// Handler for when the view is attached to the window.
		/// </summary>
		protected override void OnAttachedToWindow() {
			base.OnAttachedToWindow ();

			_viewAttached = true;

			// Setup camera
			if (_surfaceCreated) {
				// Every fresh attach or surface resets to the back camera.
				_direction = CameraFacing.Back;
				OnSetupCamera ();
			}
		}

		/// <summary>
		/// Handler for when the surface is created.
		/// </summary>
		public void SurfaceCreated (ISurfaceHolder holder) {
			_surfaceCreated = true;

			// Setup camera
			if (_viewAttached) {
				_direction = CameraFacing.Back;
				OnSetupCamera ();
			}
		}

		/// <summary>
		/// Handler for when the surface is changing.
		/// </summary>
		public void SurfaceChanged (ISurfaceHolder holder, Format format, int width, int height) {
			// Ensure the preview surface exists
			if (_holder.Surface == null) {
				return;
			}

			// Update camera
            if (_camera != null)
            {
                try
                {
                    // StopPreview throws if no preview is running. That is ignored because the
                    // preview is restarted just below.
                    _camera.StopPreview();
                }
                catch (Java.Lang.Exception)
                {
                    // Ignore this exception			
                }
                _camera.SetPreviewDisplay(_holder);
                _camera.StartPreview();
            }
		}

		/// <summary>
		/// Handler for when the surface is destroyed.
		/// </summary>
		public void SurfaceDestroyed (ISurfaceHolder holder) {
			// Destroy the current camera
			if (_camera != null) { 
				try {
					_camera.StopPreview ();
					_camera.Release ();
				} catch (Java.Lang.RuntimeException) {

				} finally {
					_camera = null;
				}
			}

			_holder.RemoveCallback (this);
			_holder = null;
			_surfaceCreated = false;
		}

		/// <summary>
		/// Handler for when the view is destroyed.
		/// </summary>
		protected override void OnDetachedFromWindow () {
			base.OnDetachedFromWindow();
			_viewAttached = false;

			// Remove callback on surface
			if (_holder != null) {
				_holder.RemoveCallback(this);
				_holder = null;
			}

			// Destroy the current camera
			if (_camera != null) { 
				_camera.StopPreview ();
				_camera.Release ();
				_camera = null;
			}
		}
		#endregion
	}
}
