/*
 * Lets the user pick a 3-second window of a video and frame it at 16:9. OnCreate reads the upright
 * frame size from metadata, and the view wires up a player, a frame seeker and a repeating timed
 * check. The first layout pass computes a centred crop and places the player. Seeker moves set the
 * start offset and seek the player, while the timed check pauses playback at the window's end.
 * Done waits for the seeker's FFmpeg work to stop and then hands the trim data to RenderFragment.
 */
using System;
using System.Threading;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Dravevik.Utils;
using Dravevik.Widgets;

namespace Dravevik.Fragments.Trim
{
    /// <summary>
    /// Video trim fragment.
    /// </summary>
    public class VideoTrimFragment : BaseFragment,
        View.IOnTouchListener, ViewTreeObserver.IOnGlobalLayoutListener
    {
        /// <summary>
        /// This period in milliseconds drives both the playback check in OnInterval and the polling
        /// loop in OnOptionsItemSelected.
        /// </summary>
        private const int IntervalDelay = 100; // 10fps

        private VideoTextureView _videoView;
        private VideoFrameSeeker _seeker;
        private TextView _trimFromOffsetTextView;
        private TextView _trimToOffsetTextView;

        private ScaleGestureDetector _scaleGestureDetector;
        private int _originalWidth;
        private int _originalHeight;

        /// <summary>
        /// This holds the id of the tracked finger, or -1 when none is down; ids stay fixed during
        /// a gesture while pointer indexes can shift.
        /// </summary>
        private int _activeTouchPointer = -1;

        /// <summary>
        /// Constructor.
        /// </summary>
        public VideoTrimFragment()
        {
        }

        /// <summary>
        /// Called when the fragment is created.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            // The base call must come first because it fills _slice and _data, and the retriever
            // below needs _slice.LocalPath.
            base.OnCreate(savedInstanceState);

            var retriever = new MediaMetadataRetriever();
            retriever.SetDataSource(_slice.LocalPath);
            _originalWidth = int.Parse(retriever.ExtractMetadata(MetadataKey.VideoWidth));
            _originalHeight = int.Parse(retriever.ExtractMetadata(MetadataKey.VideoHeight));
            // Metadata width and height describe the stored frame, so a 90 or 270 degree recording
            // is swapped to its upright size: 1920 x 1080 at 90 degrees becomes 1080 x 1920.
            int rotation = int.Parse(retriever.ExtractMetadata(MetadataKey.VideoRotation));
            if (rotation == 90 || rotation == 270)
            {
                // swap width and height
                int width = _originalWidth;
                int height = _originalHeight;
                _originalWidth = height;
                _originalHeight = width;
            }
            // The retriever is released once the three values are read.
            retriever.Release();

            // The detector reports to ScaleGestureListener, and OnTouch checks its IsInProgress
            // flag.
            _scaleGestureDetector = new ScaleGestureDetector(Activity,
                                                             new ScaleGestureListener(this));
        }

        /// <summary>
        /// Called when the fragment view is created.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.Screen_TrimClip_Video, container, false);
            // The root view handles every touch, since OnTouch always returns true.
            view.SetOnTouchListener(this);

            _videoView = view.FindViewById<VideoTextureView>(Resource.Id.VideoPlayer);
            _videoView.AutoPlay = false;
            _videoView.IsHidingControls = true;
            _videoView.Path = _slice.LocalPath;
            // The upright size from OnCreate is passed on, already swapped for rotated recordings.
            _videoView.OriginalWidth = _originalWidth;
            _videoView.OriginalHeight = _originalHeight;

            // This starts the OnInterval loop; each run posts the next one on the seeker.
            _videoView.PostDelayed(OnInterval, IntervalDelay);
            _videoView.ViewTreeObserver.AddOnGlobalLayoutListener(this);

            _trimFromOffsetTextView = view.FindViewById<TextView>(Resource.Id.LabelTrimFrom);
            _trimToOffsetTextView = view.FindViewById<TextView>(Resource.Id.LabelTrimTo);

            _seeker = view.FindViewById<VideoFrameSeeker>(Resource.Id.VideoSeeker);
            _seeker.Path = _slice.LocalPath;
            // Each seeker change sets the start offset and repositions the player in
            // OnSeekerTimeChanged.
            _seeker.TimeChanged += OnSeekerTimeChanged;

            return view;
        }

        /// <summary>
        /// Called when the option menu is created.
        /// </summary>
        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            menu.Clear();
            inflater.Inflate(Resource.Menu.TrimMenu, menu);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Called when an option menu is selected.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.ActionDone)
            {
                // Cancelling first lets the wait below finish; that loop sleeps on the UI thread,
                // so the screen does not respond until FFmpeg has stopped.
                _seeker.Cancel();

                // Wait for any active processes to finish.
                while (_seeker.IsFFmpegRunning)
                {
                    Thread.Sleep(IntervalDelay);
                }

                // The render fragment receives the seeker's offset and the OnGlobalLayout crop
                // through Navigate.
                Navigate(new RenderFragment());

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Called when the view is ready for rendering.
        /// </summary>
        public void OnGlobalLayout()
        {
            int width = _originalWidth;
            int height = _originalHeight;
            // This is source pixels per displayed pixel: an upright 1080 x 1920 video in a 1080 px
            // wide view gives 1.0, so the view becomes 1080 x 1920.
            float scaleFactor = width / (float)_videoView.Width;

            _videoView.LayoutParameters.Width = (int)(width / scaleFactor);
            _videoView.LayoutParameters.Height = (int)(height / scaleFactor);
            _videoView.LayoutParameters = _videoView.LayoutParameters;

            _data.Width = width;
            _data.Height = height;
            _data.Scale = 1.0f;

            float displayRatio = (float)width / height;

            // The longer axis is cut to 16:9 around the centre. A 2560 x 1080 frame gives diff
            // 640, Width 1920 and X 320. An upright 1080 x 1920 frame gives diff 1312.5, Height
            // 608 and Y 656. An exact 16:9 frame keeps X and Y from the arguments.
            if (displayRatio > 16 / 9f)
            {
                float diff = width - height * (16 / 9f);

                _data.Width = (int)Math.Round(width - diff);
                _data.X = (int)(diff / 2);
            }
            else if (displayRatio < 16 / 9f)
            {
                float diff = height - width * (9 / 16f);

                _data.Height = (int)Math.Round(height - diff);
                _data.Y = (int)(diff / 2);
            }

            // These ratios are crop pixels per displayed pixel, the inverse of the image
            // fragment's, and they only feed the console line below.
            float scaleX = _data.Width / (float)_videoView.LayoutParameters.Width;
            float scaleY = _data.Height / (float)_videoView.LayoutParameters.Height;

            _videoView.TranslationX = 0;
            // This vertical offset is provisional: it is logged and then replaced at the end.
            _videoView.TranslationY = ((_videoView.Parent as View).Height - (_videoView.Parent as View).Width * 9 / 16) / 2;

            Console.Write("Width: {0} Height: {1} X: {2} Y: {3} Scale: {4} ScaleX: {5} ScaleY: {6} TranslationX: {7} TranslationY: {8} DisplayWidth: {9} DisplayHeight: {10}",
                          _data.Width, _data.Height, _data.X, _data.Y, scaleFactor, scaleX, scaleY,
                          _videoView.TranslationX, _videoView.TranslationY,
                          _videoView.LayoutParameters.Width, _videoView.LayoutParameters.Height);

            // Float division, so the displayed pixels per cropped pixel keep their fraction.
            _videoView.TranslationX -= (float)_videoView.LayoutParameters.Width / _data.Width * _data.X;
            // The vertical placement is recomputed so the view is centred in its parent, using the
            // view's current Height.
            _videoView.TranslationY = (_videoView.Parent as View).Height / 2 - _videoView.Height / 2;

            // Removing the listener limits this to the first layout pass, so later layouts leave
            // the crop and placement alone.
            _videoView.ViewTreeObserver.RemoveOnGlobalLayoutListener(this);
        }

        /// <summary>
        /// Called when a touch event is dispatched to the parent.
        /// </summary>
        public bool OnTouch(View sender, MotionEvent e)
        {
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    // A new gesture starts at pointer index 0, so that pointer's id becomes the
                    // tracked one.
                    _activeTouchPointer = e.GetPointerId(0);
                    break;
                case MotionEventActions.Move:
                    // The index is looked up on each move because it shifts as other fingers go
                    // down and up; -1 means the tracked pointer is gone.
                    int index = e.FindPointerIndex(_activeTouchPointer);
                    if (index > -1)
                    {
                        int lastX = (int)e.GetX(index);
                        int lastY = (int)e.GetY(index);

                        if (!_scaleGestureDetector.IsInProgress)
                        {
                        }
                    }

                    break;
                // When the tracked finger lifts while others stay down, tracking moves to index 1
                // if index 0 left, and to index 0 otherwise.
                case MotionEventActions.PointerUp:
                    int actionIndex = e.ActionIndex;

                    if (e.GetPointerId(actionIndex) == _activeTouchPointer)
                    {
                        actionIndex = actionIndex == 0 ? 1 : 0;
                        _activeTouchPointer = e.GetPointerId(actionIndex);
                    }

                    break;
                case MotionEventActions.Cancel:
                case MotionEventActions.Up:
                    // Clearing the id to -1 means a later Move finds no tracked pointer.
                    _activeTouchPointer = -1;
                    break;
            }

            // Returning true claims the Down event, so the rest of the gesture keeps arriving
            // here.
            return true;
        }

        /// <summary>
        /// Called every interval to ensure the video is within the 3 second period.
        /// </summary>
        private void OnInterval()
        {
            if (_videoView.MediaPlayer != null && _videoView.MediaPlayer.IsPlaying)
            {
                // The window start is converted to milliseconds: an offset of 2.5 s gives 2500, so
                // playback is paused and sent back once it reaches 5500.
                int currentTime = (int)(_seeker.Offset * 1000);

                if (_videoView.MediaPlayer.CurrentPosition >= currentTime + 3000)
                {
                    _videoView.Pause();
                    _videoView.MediaPlayer.SeekTo(currentTime);
                }
            }

            // The check is rescheduled every time, so it repeats every 100 ms whether or not the
            // video is playing.
            _seeker.PostDelayed(OnInterval, IntervalDelay);
        }

        /// <summary>
        /// Called when the seeker time changes.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event args.</param>
        private void OnSeekerTimeChanged(object sender, VideoFrameSeeker.VideoFrameSeekerEventArgs e)
        {
            // The offset keeps its fraction for rendering, and the labels show the start and the
            // start plus 3 seconds.
            _data.Offset = e.Seconds;

            _trimFromOffsetTextView.Text = TimeHelper.SecondsToDurationFormat(_data.Offset);
            _trimToOffsetTextView.Text = TimeHelper.SecondsToDurationFormat(_data.Offset + 3);

            // The player seeks to the whole second below the offset, so 2.7 s gives 2000 ms.
            int seekToMS = (int)Math.Floor(_data.Offset) * 1000;

            // The seek is skipped when the player already sits at that position.
            if (_videoView.MediaPlayer.CurrentPosition != seekToMS)
            {
                _videoView.MediaPlayer.SeekTo(seekToMS);
            }
        }

        /// <summary>
        /// Called when the back button is pressed.
        /// </summary>
        public override bool OnBackPressed()
        {
            // The host has to be a TrimSliceActivity, or this cast throws; returning true marks
            // the press as handled.
            if (((Dravevik.Activities.TrimSliceActivity)Activity).IsStartedFromCamera)
            {
                Navigate(new CameraFragment());

                return true;
            }

            return base.OnBackPressed();
        }

        /// <summary>
        /// Scale gesture listener.
        /// </summary>
        private class ScaleGestureListener : ScaleGestureDetector.SimpleOnScaleGestureListener
        {
            private VideoTrimFragment _fragment;
            /// <summary>
            /// This is the running pinch scale for this listener, starting at 1, which means no
            /// zoom.
            /// </summary>
            private float _scaleFactor = 1f;

            public ScaleGestureListener(VideoTrimFragment fragment)
            {
                _fragment = fragment;
            }

            public override bool OnScale(ScaleGestureDetector detector)
            {
                _scaleFactor *= detector.ScaleFactor;
                // Each step multiplies the factor and then clamps it to between 1 and 5, so steps
                // of 4 and then 2 give 5, not 8.
                _scaleFactor = Math.Max(1.0f, Math.Min(_scaleFactor, 5.0f));
                return true;
            }
        }
    }
}
