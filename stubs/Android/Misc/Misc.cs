// Stand-in for Android.Provider's settings, Play Services' GCM, and the gesture helpers of
// Android.Views that the app names.
using System;
using Android.Content;
using Android.Views;

namespace Android.Provider
{
    public static class Settings
    {
        /// <summary>
        /// The device's secure settings; the Android ID is made from the device's folder.
        /// </summary>
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(ContentResolver resolver, string name)
            {
                if (name == AndroidId)
                {
                    return Android.Device.Device.Current.AndroidId;
                }
                return null;
            }
        }
    }
}

namespace Android.Gms.Gcm
{
    /// <summary>
    /// Stand-in for Play Services' Google Cloud Messaging: registration answers a registration id
    /// for the device and sender.
    /// </summary>
    public class GoogleCloudMessaging : Java.Lang.Object
    {
        readonly Context _context;

        GoogleCloudMessaging(Context context)
        {
            _context = context;
        }

        public static GoogleCloudMessaging GetInstance(Context context)
        {
            return new GoogleCloudMessaging(context);
        }

        /// <summary>
        /// A registration id made from the device, the package and the senders; it blocks, as the
        /// real call does, so it must not run on the UI thread.
        /// </summary>
        public string Register(params string[] senderIds)
        {
            if (Android.OS.Looper.MainLooper != null && Android.OS.Looper.MainLooper.IsCurrentThread)
            {
                throw new Java.IO.IOException("MAIN_THREAD");
            }
            var text = Android.Device.Device.Current.AndroidId + "/" + _context.PackageName + "/" + string.Join(",", senderIds);
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                var id = "APA91b" + Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                Console.WriteLine("[GCM] registered {0} for {1}", id, string.Join(",", senderIds));
                return id;
            }
        }
    }
}

namespace Android.Views
{
    public partial class View
    {
        public class LayoutChangeEventArgs : EventArgs
        {
            public LayoutChangeEventArgs(View v, int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
            {
                V = v;
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
                OldLeft = oldLeft;
                OldTop = oldTop;
                OldRight = oldRight;
                OldBottom = oldBottom;
            }

            public View V { get; private set; }
            public int Left { get; private set; }
            public int Top { get; private set; }
            public int Right { get; private set; }
            public int Bottom { get; private set; }
            public int OldLeft { get; private set; }
            public int OldTop { get; private set; }
            public int OldRight { get; private set; }
            public int OldBottom { get; private set; }
        }

        public event EventHandler<LayoutChangeEventArgs> LayoutChange;

        void RaiseLayoutChange(int left, int top, int right, int bottom, int oldLeft, int oldTop, int oldRight, int oldBottom)
        {
            if (LayoutChange != null)
            {
                LayoutChange(this, new LayoutChangeEventArgs(this, left, top, right, bottom, oldLeft, oldTop, oldRight, oldBottom));
            }
        }
    }

    /// <summary>
    /// Tells pinch gestures to its listener; the device makes none, so it only keeps the listener.
    /// </summary>
    public class ScaleGestureDetector : Java.Lang.Object
    {
        public interface IOnScaleGestureListener : Android.Runtime.IJavaObject
        {
        }

        public class SimpleOnScaleGestureListener : Java.Lang.Object, IOnScaleGestureListener
        {
            public virtual bool OnScale(ScaleGestureDetector detector)
            {
                return false;
            }
        }

        readonly IOnScaleGestureListener _listener;

        public ScaleGestureDetector(Context context, IOnScaleGestureListener listener)
        {
            _listener = listener;
        }

        public float ScaleFactor
        {
            get { return 1f; }
        }

        public bool IsInProgress
        {
            get { return false; }
        }
    }

    /// <summary>
    /// Measures the speed of a touch from its events.
    /// </summary>
    public sealed class VelocityTracker : Java.Lang.Object
    {
        MotionEvent _first;
        MotionEvent _last;

        VelocityTracker()
        {
        }

        public static VelocityTracker Obtain()
        {
            return new VelocityTracker();
        }

        public void AddMovement(MotionEvent e)
        {
            if (_first == null)
            {
                _first = e;
            }
            _last = e;
        }

        public float XVelocity { get; private set; }
        public float YVelocity { get; private set; }

        public void ComputeCurrentVelocity(int units)
        {
            if (_first == null || _last == null || _last.EventTime == _first.EventTime)
            {
                XVelocity = 0;
                YVelocity = 0;
                return;
            }
            var time = (_last.EventTime - _first.EventTime) / (float)units;
            XVelocity = (_last.GetX() - _first.GetX()) / time;
            YVelocity = (_last.GetY() - _first.GetY()) / time;
        }

        public void Clear()
        {
            _first = null;
            _last = null;
        }

        public void Recycle()
        {
            Clear();
        }
    }
}
