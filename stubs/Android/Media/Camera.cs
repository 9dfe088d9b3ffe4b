// Stand-in for Mono.Android's Android.Hardware.Camera: a device with two cameras (0 back, 1 front)
// that keep Android's open, lock, preview and release rules and take pictures of a generated
// image, encoded as JPEG with SkiaSharp.
using System;
using System.Collections.Generic;
using Android.Views;
using SkiaSharp;

namespace Android.Hardware
{
    /// <summary>Which way a camera faces; also its id on this device.</summary>
    public enum CameraFacing
    {
        Back = 0,
        Front = 1
    }

    /// <summary>One of two cameras, held by one client at a time; callbacks come on the opener's looper.</summary>
    public class Camera : Java.Lang.Object
    {
        static readonly Camera[] __open = new Camera[2];
        static readonly SKTypeface __typeface = SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf") ?? SKTypeface.Default;
        static int __pictures;

        readonly int _id;
        readonly Android.OS.Handler _handler = new Android.OS.Handler(Android.OS.Looper.MyLooper() ?? Android.OS.Looper.MainLooper);
        Parameters _parameters;
        bool _previewing;
        bool _locked = true;
        bool _released;

        public interface IShutterCallback : Android.Runtime.IJavaObject
        {
            void OnShutter();
        }

        public interface IPictureCallback : Android.Runtime.IJavaObject
        {
            void OnPictureTaken(byte[] data, Camera camera);
        }

        /// <summary>A camera's settings, applied with SetParameters.</summary>
        public class Parameters : Java.Lang.Object
        {
            internal int Rotation;

            public IList<string> SupportedFocusModes { get; internal set; }

            public string FocusMode { get; set; }

            public void SetRotation(int rotation)
            {
                Rotation = rotation;
            }
        }

        Camera(int id)
        {
            _id = id;
            var modes = id == 0 ? new[] { "auto", "infinity", "macro", "continuous-video", "continuous-picture" } : new[] { "fixed" };
            _parameters = new Parameters { SupportedFocusModes = modes, FocusMode = modes[0] };
        }

        /// <summary>
        /// Fixed at two cameras here; Android reports however many the device has.
        /// </summary>
        public static int NumberOfCameras
        {
            get { return __open.Length; }
        }

        /// <summary>Opens camera 0 (back) or 1 (front); throws while it is open.</summary>
        public static Camera Open(int cameraId)
        {
            lock (__open)
            {
                if (__open[cameraId] != null)
                {
                    throw new Java.Lang.RuntimeException("Fail to connect to camera service");
                }
                __open[cameraId] = new Camera(cameraId);
                Console.WriteLine("[Camera] open {0} ({1})", cameraId, __open[cameraId].Facing);
                return __open[cameraId];
            }
        }

        /// <summary>
        /// Hands back the camera's own Parameters object, so edits to it take effect even before
        /// SetParameters; Android returns a fresh copy on each call.
        /// </summary>
        public Parameters GetParameters()
        {
            return _parameters;
        }

        /// <summary>
        /// Takes the object as it is, with no check of focus mode or rotation; Android throws a
        /// RuntimeException for settings the camera does not support.
        /// </summary>
        public void SetParameters(Parameters @params)
        {
            _parameters = @params;
        }

        /// <summary>
        /// Does nothing here; on Android this turns the preview as it is shown on screen.
        /// </summary>
        public void SetDisplayOrientation(int degrees)
        {
        }

        /// <summary>
        /// The holder is ignored and nothing is drawn, whereas Android shows the live preview on
        /// that surface.
        /// </summary>
        public void SetPreviewDisplay(ISurfaceHolder holder)
        {
        }

        public void StartPreview()
        {
            CheckAlive();
            _previewing = true;
        }

        public void StopPreview()
        {
            CheckAlive();
            _previewing = false;
        }

        /// <summary>Calls back on the looper with a JPEG; the preview, which this needs, stops.</summary>
        public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
        {
            CheckAlive();
            if (!_previewing)
            {
                throw new Java.Lang.RuntimeException("takePicture failed");
            }
            _previewing = false;
            var turned = _parameters.Rotation % 180 != 0;
            var width = turned ? 720 : 1280;
            var height = turned ? 1280 : 720;
            var number = ++__pictures;
            Console.WriteLine("[Camera] picture {0} ({1}) {2}x{3}", _id, Facing, width, height);
            _handler.Post(() =>
            {
                if (!_released)
                {
                    shutter?.OnShutter();
                    raw?.OnPictureTaken(null, this);
                    jpeg?.OnPictureTaken(Picture(width, height, number), this);
                }
            });
        }

        public void Lock()
        {
            _locked = true;
        }

        /// <summary>Lets a MediaRecorder use the camera until Lock.</summary>
        public void Unlock()
        {
            _locked = false;
        }

        /// <summary>Closes the camera for others to open; pending callbacks are dropped.</summary>
        public void Release()
        {
            lock (__open)
            {
                if (_released)
                {
                    return;
                }
                _released = true;
                _previewing = false;
                __open[_id] = null;
            }
            Console.WriteLine("[Camera] release {0} ({1})", _id, Facing);
        }

        internal bool IsUsableByRecorder
        {
            get { return !_released && !_locked; }
        }

        string Facing
        {
            get { return _id == 0 ? "back" : "front"; }
        }

        void CheckAlive()
        {
            if (_released)
            {
                throw new Java.Lang.RuntimeException("Method called after release()");
            }
        }

        /// <summary>A JPEG of a disc on the camera's colour, with "Camera N", facing and number.</summary>
        byte[] Picture(int width, int height, int number)
        {
            var size = Math.Min(width, height);
            using (var bitmap = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bitmap))
            using (var paint = new SKPaint { IsAntialias = true })
            using (var font = new SKFont(__typeface, size / 9f))
            {
                canvas.Clear(_id == 0 ? new SKColor(0x1e, 0x5a, 0x9c) : new SKColor(0xc0, 0x5a, 0x1e));
                paint.Color = _id == 0 ? new SKColor(0x5d, 0x9c, 0xe0) : new SKColor(0xf0, 0x9a, 0x5d);
                canvas.DrawCircle(width / 2f, height / 2f, size * 0.4f, paint);
                paint.Color = SKColors.White;
                canvas.DrawText("Camera " + _id, width / 2f, height / 2f, SKTextAlign.Center, font, paint);
                font.Size = size / 16f;
                canvas.DrawText(Facing + " #" + number, width / 2f, height / 2f + size / 8f, SKTextAlign.Center, font, paint);
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 90))
                {
                    return data.ToArray();
                }
            }
        }
    }
}
