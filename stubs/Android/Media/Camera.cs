// Stand-in for Mono.Android's Android.Hardware.Camera: a device with two cameras (0 back, 1 front)
// that keep Android's open, lock, preview and release rules and take pictures of a generated
// image, encoded as JPEG with SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Views;
using SkiaSharp;

namespace Android.Hardware
{
    /// <summary>
    /// Which way a camera faces; also its id on this device.
    /// </summary>
    public enum CameraFacing
    {
        Back = 0,
        Front = 1
    }

    /// <summary>
    /// One of the device's two cameras, held by one client at a time. Callbacks come on the
    /// looper of the thread that opened it (the main looper when that thread has none).
    /// </summary>
    public class Camera : Java.Lang.Object
    {
        const int PictureWidth = 1280;
        const int PictureHeight = 720;
        const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf";

        static readonly object __lock = new object();
        static readonly Camera[] __open = new Camera[2];
        static SKTypeface __typeface;
        static int __pictures;

        readonly int _id;
        readonly Android.OS.Handler _handler;
        Parameters _parameters;
        ISurfaceHolder _previewDisplay;
        int _displayOrientation;
        bool _previewing;
        bool _locked = true;
        bool _released;

        /// <summary>
        /// Called at the moment a picture is taken.
        /// </summary>
        public interface IShutterCallback : Android.Runtime.IJavaObject
        {
            /// <summary>
            /// The shutter has fired.
            /// </summary>
            void OnShutter();
        }

        /// <summary>
        /// Receives the data of a taken picture.
        /// </summary>
        public interface IPictureCallback : Android.Runtime.IJavaObject
        {
            /// <summary>
            /// The picture's data (JPEG bytes, or null for raw data this camera does not give).
            /// </summary>
            void OnPictureTaken(byte[] data, Camera camera);
        }

        /// <summary>
        /// A camera's settings: a copy from GetParameters, applied with SetParameters.
        /// </summary>
        public class Parameters : Java.Lang.Object
        {
            readonly List<string> _supportedFocusModes;
            int _rotation;

            internal Parameters(IEnumerable<string> supportedFocusModes, string focusMode)
            {
                _supportedFocusModes = new List<string>(supportedFocusModes);
                FocusMode = focusMode;
            }

            /// <summary>
            /// The focus modes this camera has ("auto", "continuous-video", ...).
            /// </summary>
            public IList<string> SupportedFocusModes
            {
                get { return new List<string>(_supportedFocusModes); }
            }

            /// <summary>
            /// The focus mode; one of SupportedFocusModes for SetParameters to accept it.
            /// </summary>
            public string FocusMode { get; set; }

            /// <summary>
            /// Turns taken pictures clockwise by 0, 90, 180 or 270 degrees.
            /// </summary>
            public void SetRotation(int rotation)
            {
                if (rotation != 0 && rotation != 90 && rotation != 180 && rotation != 270)
                {
                    throw new Java.Lang.IllegalArgumentException("Invalid rotation=" + rotation);
                }
                _rotation = rotation;
            }

            internal int Rotation
            {
                get { return _rotation; }
            }

            internal bool IsSupportedFocusMode(string mode)
            {
                return mode != null && _supportedFocusModes.Contains(mode);
            }

            internal Parameters Copy()
            {
                var copy = new Parameters(_supportedFocusModes, FocusMode);
                copy._rotation = _rotation;
                return copy;
            }
        }

        Camera(int id)
        {
            _id = id;
            var looper = Android.OS.Looper.MyLooper() ?? Android.OS.Looper.MainLooper;
            _handler = new Android.OS.Handler(looper);
            if (id == (int)CameraFacing.Back)
            {
                _parameters = new Parameters(new[] { "auto", "infinity", "macro", "continuous-video", "continuous-picture" }, "auto");
            }
            else
            {
                _parameters = new Parameters(new[] { "fixed" }, "fixed");
            }
        }

        /// <summary>
        /// The number of cameras: 2.
        /// </summary>
        public static int NumberOfCameras
        {
            get { return __open.Length; }
        }

        /// <summary>
        /// Opens camera 0 (back) or 1 (front), locked to the caller. Throws
        /// Java.Lang.RuntimeException when there is no such camera or it is still open.
        /// </summary>
        public static Camera Open(int cameraId)
        {
            if (cameraId < 0 || cameraId >= __open.Length)
            {
                throw new Java.Lang.RuntimeException("Fail to connect to camera service");
            }
            Camera camera;
            lock (__lock)
            {
                if (__open[cameraId] != null)
                {
                    throw new Java.Lang.RuntimeException("Fail to connect to camera service");
                }
                camera = new Camera(cameraId);
                __open[cameraId] = camera;
            }
            Console.WriteLine("[Camera] open {0} ({1})", cameraId, FacingName(cameraId));
            return camera;
        }

        /// <summary>
        /// A copy of the camera's settings.
        /// </summary>
        public Parameters GetParameters()
        {
            CheckAlive();
            return _parameters.Copy();
        }

        /// <summary>
        /// Applies settings; throws Java.Lang.RuntimeException for a focus mode the camera lacks.
        /// </summary>
        public void SetParameters(Parameters @params)
        {
            CheckAlive();
            if (@params == null || !@params.IsSupportedFocusMode(@params.FocusMode))
            {
                throw new Java.Lang.RuntimeException("setParameters failed");
            }
            _parameters = @params.Copy();
        }

        /// <summary>
        /// Turns the preview clockwise by 0, 90, 180 or 270 degrees.
        /// </summary>
        public void SetDisplayOrientation(int degrees)
        {
            CheckAlive();
            if (degrees != 0 && degrees != 90 && degrees != 180 && degrees != 270)
            {
                throw new Java.Lang.RuntimeException("set display orientation failed");
            }
            _displayOrientation = degrees;
        }

        /// <summary>
        /// Sets the surface the preview shows on (null for none).
        /// </summary>
        public void SetPreviewDisplay(ISurfaceHolder holder)
        {
            CheckAlive();
            _previewDisplay = holder;
        }

        /// <summary>
        /// Starts the preview, which TakePicture needs.
        /// </summary>
        public void StartPreview()
        {
            CheckAlive();
            _previewing = true;
        }

        /// <summary>
        /// Stops the preview.
        /// </summary>
        public void StopPreview()
        {
            CheckAlive();
            _previewing = false;
        }

        /// <summary>
        /// Takes a picture: on the looper the shutter callback runs, then the raw one (with null
        /// data), then the JPEG one with the bytes of a generated picture ("Camera N" on the
        /// camera's colour, 1280x720 turned by the Parameters' rotation). The preview stops, as
        /// on Android. Throws Java.Lang.RuntimeException when no preview is running.
        /// </summary>
        public void TakePicture(IShutterCallback shutter, IPictureCallback raw, IPictureCallback jpeg)
        {
            CheckAlive();
            if (!_previewing)
            {
                throw new Java.Lang.RuntimeException("takePicture failed");
            }
            _previewing = false;
            var rotation = _parameters.Rotation;
            var number = Interlocked.Increment(ref __pictures);
            var width = rotation == 90 || rotation == 270 ? PictureHeight : PictureWidth;
            var height = rotation == 90 || rotation == 270 ? PictureWidth : PictureHeight;
            Console.WriteLine("[Camera] picture {0} ({1}) {2}x{3}", _id, FacingName(_id), width, height);

            _handler.Post(() =>
            {
                if (!_released && shutter != null)
                {
                    shutter.OnShutter();
                }
            });
            _handler.Post(() =>
            {
                if (!_released && raw != null)
                {
                    raw.OnPictureTaken(null, this);
                }
            });
            _handler.Post(() =>
            {
                if (!_released && jpeg != null)
                {
                    jpeg.OnPictureTaken(MakePicture(width, height, number), this);
                }
            });
        }

        /// <summary>
        /// Takes the camera back from a MediaRecorder after Unlock.
        /// </summary>
        public void Lock()
        {
            CheckAlive();
            _locked = true;
        }

        /// <summary>
        /// Lets a MediaRecorder use the camera (SetCamera) until Lock.
        /// </summary>
        public void Unlock()
        {
            CheckAlive();
            _locked = false;
        }

        /// <summary>
        /// Closes the camera so it can be opened again; later calls throw
        /// Java.Lang.RuntimeException, and callbacks not yet run are dropped.
        /// </summary>
        public void Release()
        {
            lock (__lock)
            {
                if (_released)
                {
                    return;
                }
                _released = true;
                _previewing = false;
                if (__open[_id] == this)
                {
                    __open[_id] = null;
                }
            }
            Console.WriteLine("[Camera] release {0} ({1})", _id, FacingName(_id));
        }

        /// <summary>
        /// Whether a MediaRecorder given this camera can record from it: open and unlocked.
        /// </summary>
        internal bool IsUsableByRecorder
        {
            get { return !_released && !_locked; }
        }

        /// <summary>
        /// Whether the camera is open and locked by a client, so a MediaRecorder cannot open it.
        /// </summary>
        internal static bool IsHeldLocked(int cameraId)
        {
            lock (__lock)
            {
                var camera = __open[cameraId];
                return camera != null && camera._locked;
            }
        }

        void CheckAlive()
        {
            if (_released)
            {
                throw new Java.Lang.RuntimeException("Method called after release()");
            }
        }

        static string FacingName(int cameraId)
        {
            return cameraId == (int)CameraFacing.Back ? "back" : "front";
        }

        /// <summary>
        /// The JPEG bytes (quality 90) of a picture: the camera's colour, a lighter disc, and
        /// "Camera N" with the facing and the picture's number.
        /// </summary>
        byte[] MakePicture(int width, int height, int number)
        {
            var background = _id == (int)CameraFacing.Back ? new SKColor(0x1e, 0x5a, 0x9c) : new SKColor(0xc0, 0x5a, 0x1e);
            var disc = _id == (int)CameraFacing.Back ? new SKColor(0x5d, 0x9c, 0xe0) : new SKColor(0xf0, 0x9a, 0x5d);
            var size = Math.Min(width, height);
            using (var bitmap = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(background);
                using (var paint = new SKPaint { IsAntialias = true, Color = disc })
                {
                    canvas.DrawCircle(width / 2f, height / 2f, size * 0.4f, paint);
                }
                using (var paint = new SKPaint { IsAntialias = true, Color = SKColors.White })
                using (var title = new SKFont(Typeface, size / 9f))
                using (var detail = new SKFont(Typeface, size / 16f))
                {
                    canvas.DrawText("Camera " + _id, width / 2f, height / 2f, SKTextAlign.Center, title, paint);
                    canvas.DrawText(FacingName(_id) + " #" + number, width / 2f, height / 2f + size / 8f, SKTextAlign.Center, detail, paint);
                }
                canvas.Flush();
                using (var image = SKImage.FromBitmap(bitmap))
                using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 90))
                {
                    return data.ToArray();
                }
            }
        }

        /// <summary>
        /// Debian's DejaVu Sans Bold when installed, else Skia's default face.
        /// </summary>
        static SKTypeface Typeface
        {
            get
            {
                if (__typeface == null)
                {
                    __typeface = (File.Exists(FontFile) ? SKTypeface.FromFile(FontFile) : null) ?? SKTypeface.Default;
                }
                return __typeface;
            }
        }
    }
}
