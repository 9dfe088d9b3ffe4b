using Android.Graphics;
using Android.Hardware;
using Android.Media;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Camera = Android.Hardware.Camera;
using Path = System.IO.Path;
using Dravevik.Widgets;
using Dravevik;
using Android.OS;
using Android.App;
using Android.Graphics.Drawables;
using Dravevik.Models.Creation;
using Dravevik.Utils;
using Dravevik.Net;

namespace Dravevik.Fragments.Trim {
	public class CameraFragment : BaseFragment, Camera.IShutterCallback, Camera.IPictureCallback {
		private const int UpdateStatusInterval = 100; // ms

		private CameraView _cameraView;
		private RecordButton _recordButton;
		private ImageButton _switchCameraButton;
		private TextView _recordStatusTextView;
		private MediaRecorder _recorder;
		private string _path;
		private DateTime _recorderStartedAt;
		private Task _recorderTask;

		#region Setup Stuff

		/// <summary>
		/// Initializer.
		/// </summary>
		public CameraFragment () {
		}
		#endregion

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) {
			View layout = inflater.Inflate (Resource.Layout.Fragment_Camera, container, false);

			// Setup camera view
			_cameraView = layout.FindViewById<CameraView> (Resource.Id.camera_camera_view);

			// Setup record button
			_recordButton = layout.FindViewById<RecordButton> (Resource.Id.camera_record_button);
			_recordButton.ImageCapture += OnImageCapture;
			_recordButton.VideoCaptureStarted += OnVideoCaptureStarted;
			_recordButton.VideoCaptureStopped += OnVideoCaptureStopped;

			// Setup switch camera button
			_switchCameraButton = layout.FindViewById<ImageButton> (Resource.Id.camera_switch_button);
			if (Camera.NumberOfCameras >= 2) {
				_switchCameraButton.Visibility = ViewStates.Visible;
				_switchCameraButton.Click += OnSwitchCameraButtonClicked;
			}

			// Setup record status
			_recordStatusTextView = layout.FindViewById<TextView> (Resource.Id.camera_record_status);
			_recordStatusTextView.Text = TimeHelper.SecondsToDurationFormat (0);

			return layout;
		}

		#region Camera Stuff

		/// <summary>
		/// Handler for when the fragment has resumed.
		/// </summary>
		public override void OnResume() {
			base.OnResume();

			Activity.RunOnUiThread (() => _cameraView.SetupCamera ());
		}

		/// <summary>
		/// Handler for when the shutter is pressed.
		/// </summary>
		public void OnShutter() {
			// Nothing
		}

		/// <summary>
		/// Handler for when the picture is ready to written to disk.
		/// </summary>
		public void OnPictureTaken (byte[] data, Camera camera) {
			// The JPEG is decoded, rotated and written off the camera callback thread.
			Task.Run (() => OnSavePicture (data));
		}

		/// <summary>
		/// Handle saving the picture to disk.
		/// </summary>
		private void OnSavePicture (byte[] data) {
			// Ensure the directories are created
			if (!Directory.Exists (Path.Combine (Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik"))) {
				Directory.CreateDirectory (Path.Combine (Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik"));
			}
			if (!Directory.Exists (Path.Combine (Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", "Recordings"))) {
				Directory.CreateDirectory (Path.Combine (Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", "Recordings"));
			}
					
			// The name has second precision, e.g. 14:05:09 on 3 March gives "140509-0303-Picture.jpg",
			// so pictures taken in the same minute keep their own files.
			_path = Path.Combine (Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", "Recordings", DateTime.Now.ToString ("HHmmss-ddMM-") + "Picture.jpg");

			// Rotate image to portrait (REALLY?, THIS IS NECESSARY? FFS ANDROID)
			Bitmap bitmap = BitmapFactory.DecodeByteArray (data, 0, data.Length);
			Matrix matrix = new Matrix ();
			// The camera leaves JPEGs unrotated (SetRotation(0) in CameraView), so the portrait
			// turn is done here. Front uses 270 and back uses 90, the same values as the video
			// orientation hint below.
			if (_cameraView.Direction == CameraFacing.Front) {
				matrix.PostRotate (270);
			} else {
				matrix.PostRotate (90);
			}
			Bitmap rotatedBitmap = Bitmap.CreateBitmap(bitmap , 0, 0, bitmap.Width, bitmap.Height, matrix, true);

			using (FileStream outputStream = new FileStream (_path, FileMode.Create, FileAccess.Write, System.IO.FileShare.Read, 4096, false)) {
				rotatedBitmap.Compress (Bitmap.CompressFormat.Jpeg, 100, outputStream);
			}

			// Both bitmaps hold native pixel memory, so they are recycled only after the
			// compressed file is written.
			bitmap.Recycle ();
			rotatedBitmap.Recycle ();

			// Wait 250ms for it to finish
			Thread.Sleep (250);

			// Create slice
			_slice = new SliceModel();
			_slice.LocalPath = _path;
			_slice.Type = SliceModel.SliceType.UserImage;

			// Navigate to trim
			Navigate (new ImageTrimFragment());
		}

		/// <summary>
		/// The camera is released before leaving so the next screen can open it. Only one client
		/// can hold a Camera at a time.
		/// </summary>
		protected override void Navigate(BaseFragment fragment) {
			if (_cameraView.Camera != null) {
				_cameraView.Camera.Release ();
			}
			base.Navigate(fragment);
		}

		/// <summary>
		/// Handle switching camera source 
		/// </summary>
		private void OnSwitchCameraButtonClicked (object sender, EventArgs e) {
			_cameraView.SwitchCamera ();
		}

		/// <summary>
		/// Handle capturing an image.
		/// </summary>
		private void OnImageCapture (object sender, EventArgs e) {
			// The shutter callback is this fragment and the JPEG arrives in OnPictureTaken. No raw
			// image is requested. A tap while a picture is under way makes TakePicture throw; that
			// picture goes on.
			try {
				_cameraView.Camera.TakePicture (this, null, this);
			} catch (Java.Lang.RuntimeException) {
			}
		}

		/// <summary>
		/// Handle capturing a video.
		/// </summary>
		private void OnVideoCaptureStarted (object sender, EventArgs e) {
			// A recorder left from an earlier capture is stopped and released before a new one is
			// built.
			if (_recorder != null) {
				_recorder.Stop ();
				_recorder.Release ();
				_recorder = null;
			}

			_recorderTask = Task.Factory.StartNew (() => {
				// If any step fails, the recorder is released and nulled and the camera locked again,
				// so the stop handler and the status loop see no recording.
				try {
					// Get output path
					_path = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", "Recordings", DateTime.Now.ToString ("HHmmss-ddMM-") + "Recording.mp4" );
					string directory = System.IO.Path.GetDirectoryName (_path);
					if (!Directory.Exists (directory)) {
						Directory.CreateDirectory (directory);
					}

					// Unlock must come before SetCamera so MediaRecorder can drive the camera.
					// OnVideoCaptureStopped locks it again after releasing the recorder.
					_cameraView.Camera.Unlock();

					// Obtain camscorder profile
					CamcorderProfile profile = CamcorderProfile.Get (CamcorderQuality.Q720p);
					if (profile == null) {
						profile = CamcorderProfile.Get (CamcorderQuality.Q480p);
					}

					// Setup media recorder
					_recorder = new MediaRecorder ();
					// MediaRecorder requires this order: source, then output format, then encoder and
					// size, all before Prepare. Otherwise it throws IllegalStateException.
					_recorder.SetCamera (_cameraView.Camera);
					_recorder.SetVideoSource (VideoSource.Camera);
					_recorder.SetOutputFormat (OutputFormat.Mpeg4);
					_recorder.SetVideoEncoder (VideoEncoder.H264);
					_recorder.SetVideoEncodingBitRate (profile.VideoBitRate);
					_recorder.SetVideoFrameRate (profile.VideoFrameRate);
					_recorder.SetVideoSize (profile.VideoFrameWidth, profile.VideoFrameHeight);
					_recorder.SetOutputFile (_path);
					// 120000 ms is the 2 minute cap.
					_recorder.SetMaxDuration (120000);
					// This only writes a rotation hint into the MP4; the frames themselves are not
					// turned.
					if (_cameraView.Direction == CameraFacing.Front) {
						_recorder.SetOrientationHint(270);
					} else {
						_recorder.SetOrientationHint(90);
					}

					// Start recording video
					_recorder.Prepare ();
					_recorder.Start ();

					// Update elapsed time
					_recorderStartedAt = DateTime.Now;
					// The first status tick comes 100 ms after start. Each tick schedules the next
					// one while _recorder is non-null.
					_recordStatusTextView.PostDelayed(OnUpdateRecordStatusInterval, UpdateStatusInterval);
				} catch (Exception ex) {
					Global.Tracker.ReportException (Tracker.Severity.Warning, ex, null);
					if (_recorder != null) {
						_recorder.Release ();
						_recorder = null;
					}
					if (_cameraView.Camera != null) {
						_cameraView.Camera.Lock ();
					}

					// Show info
					Activity.RunOnUiThread (() => {
						var dialog = new Dialog (Activity);
						dialog.Window.SetBackgroundDrawable (new ColorDrawable (Color.Transparent));
						dialog.SetContentView (Resource.Layout.Gift_PopUp);
						
						ImageView icon = dialog.FindViewById<ImageView> (Resource.Id.gift_pop_up_icon);
						icon.SetImageResource (Resource.Drawable.Camera_PermissionPopUpIcon);
						TextView label = dialog.FindViewById<TextView> (Resource.Id.gift_pop_up_label);
						label.SetText (Resource.String.Camera_PermissionPopUpLabel);

						Button ok = dialog.FindViewById<Button> (Resource.Id.gift_pop_up_ok_button);
						ok.SetText (Resource.String.Camera_PermissionPopUpCloseButton);
						ok.Click += (object button, EventArgs args) => dialog.Dismiss ();

						Button cancel = dialog.FindViewById<Button> (Resource.Id.gift_pop_up_cancel_button);
						cancel.Visibility = ViewStates.Gone;

						dialog.Show ();
					});
				}
			}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Handler for updating the recorded status.
		/// </summary>
		private void OnUpdateRecordStatusInterval() {
			long elapsed = (long)(DateTime.Now - _recorderStartedAt).TotalMilliseconds;
			// Activity is null once the fragment is detached, which ends the tick loop.
			if (Activity != null) {
				Activity.RunOnUiThread (() => {
					_recordStatusTextView.Text = TimeHelper.MillisecondsToDurationFormat (elapsed);
					
					// The loop stops after the recorder is released and set to null, whether by
					// stopping or by a failed start.
					if (_recorder != null) {
						_recordStatusTextView.PostDelayed (OnUpdateRecordStatusInterval, UpdateStatusInterval);
					}
				});
			}
		}

		/// <summary>
		/// Handle stop capturing a video
		/// </summary>
		private void OnVideoCaptureStopped (object sender, EventArgs e) {
			// The recorder is set up on a task; waiting for it means a recorder seen here has started.
			if (_recorderTask != null) {
				_recorderTask.Wait ();
			}

			// _recorder is null if the start failed or the stop was already handled.
			if (_recorder != null) {
				try {
					_recorder.Stop ();
				} catch (Java.Lang.RuntimeException) {
					// Stop throws when no frame was recorded; the unusable file is not used below.
				}
				_recorder.Release ();
				_recorder = null;

				_cameraView.Camera.Lock();

				// Minimum file size 10Kb
				if (File.Exists (_path) && new FileInfo (_path).Length > 10240) {
					// Create slice
					_slice = new SliceModel ();
					_slice.LocalPath = _path;
					_slice.Type = SliceModel.SliceType.UserVideo;

					// Navigate to trim
					Navigate (new VideoTrimFragment());
				}
			}
		}
		#endregion		
	}
}
