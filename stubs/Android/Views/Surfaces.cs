// Stand-in for Mono.Android's surfaces: Android.Views.TextureView, SurfaceView, ISurfaceHolder,
// ISurfaceHolderCallback and Surface, and Android.Graphics.SurfaceTexture. Nothing is drawn; the
// views hand out their surfaces once attached to a window, on the looper, as a phone does after
// its first layout, and take them back when detached.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;

namespace Android.Graphics
{
    /// <summary>
    /// A texture that frames (from a MediaPlayer or Camera) are streamed into.
    /// </summary>
    public class SurfaceTexture : Java.Lang.Object
    {
        /// <summary>
        /// A texture for the given OpenGL texture name.
        /// </summary>
        public SurfaceTexture(int texName)
        {
            TexName = texName;
        }

        internal int TexName { get; private set; }

        internal bool IsReleased { get; private set; }

        /// <summary>
        /// Frees the texture; surfaces made from it are no longer valid.
        /// </summary>
        public void Release()
        {
            IsReleased = true;
        }
    }
}

namespace Android.Views
{
    /// <summary>
    /// A surface to draw or stream video into.
    /// </summary>
    public class Surface : Java.Lang.Object
    {
        readonly SurfaceTexture _texture;
        bool _valid;
        bool _released;

        /// <summary>
        /// A surface that streams into the texture.
        /// </summary>
        public Surface(SurfaceTexture surfaceTexture)
        {
            if (surfaceTexture == null)
            {
                throw new Java.Lang.IllegalArgumentException("surfaceTexture must not be null");
            }
            _texture = surfaceTexture;
            _valid = true;
        }

        /// <summary>
        /// A SurfaceView's surface: valid only while the view has it.
        /// </summary>
        internal Surface()
        {
        }

        /// <summary>
        /// Whether frames can go to the surface now.
        /// </summary>
        public bool IsValid
        {
            get { return _valid && !_released && (_texture == null || !_texture.IsReleased); }
        }

        /// <summary>
        /// Lets go of the surface.
        /// </summary>
        public void Release()
        {
            _released = true;
        }

        internal void SetValid(bool valid)
        {
            _valid = valid;
        }
    }

    /// <summary>
    /// Told when a SurfaceView's surface is created, changes size and is destroyed.
    /// </summary>
    public interface ISurfaceHolderCallback : Android.Runtime.IJavaObject
    {
        /// <summary>
        /// The surface exists now.
        /// </summary>
        void SurfaceCreated(ISurfaceHolder holder);

        /// <summary>
        /// The surface has this format and size (always after SurfaceCreated).
        /// </summary>
        void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height);

        /// <summary>
        /// The surface is about to go; nothing may use it after this returns.
        /// </summary>
        void SurfaceDestroyed(ISurfaceHolder holder);
    }

    /// <summary>
    /// Holds a SurfaceView's surface and its callbacks.
    /// </summary>
    public interface ISurfaceHolder : Android.Runtime.IJavaObject
    {
        /// <summary>
        /// The surface (never null; valid only while created).
        /// </summary>
        Surface Surface { get; }

        /// <summary>
        /// Adds a callback (once).
        /// </summary>
        void AddCallback(ISurfaceHolderCallback callback);

        /// <summary>
        /// Removes a callback.
        /// </summary>
        void RemoveCallback(ISurfaceHolderCallback callback);
    }

    /// <summary>
    /// A view with its own surface. The surface is created on the looper after the view is
    /// attached to a window (SurfaceCreated then SurfaceChanged with the view's size) and
    /// destroyed when it is detached (SurfaceDestroyed, before the view's own detach ends).
    /// </summary>
    public class SurfaceView : View
    {
        // Android's default SurfaceView format, PixelFormat.RGB_565.
        const Format DefaultFormat = Format.Rgb565;

        readonly SurfaceHolder _holder;
        bool _attached;
        bool _created;
        int _attachToken;

        /// <summary>
        /// A surface view made in code.
        /// </summary>
        public SurfaceView(Context context) : base(context)
        {
            _holder = new SurfaceHolder(this);
        }

        /// <summary>
        /// A surface view made from a layout.
        /// </summary>
        public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _holder = new SurfaceHolder(this);
        }

        /// <summary>
        /// A surface view made from a layout with a default style.
        /// </summary>
        public SurfaceView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            _holder = new SurfaceHolder(this);
        }

        /// <summary>
        /// The holder of this view's surface.
        /// </summary>
        public ISurfaceHolder Holder
        {
            get { return _holder; }
        }

        /// <summary>
        /// Creates the surface on the looper, after the attach (and layout) has finished.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            _attached = true;
            var token = ++_attachToken;
            Post(() =>
            {
                if (token != _attachToken || !_attached || _created)
                {
                    return;
                }
                _created = true;
                _holder.Surface.SetValid(true);
                var callbacks = _holder.Callbacks;
                foreach (var callback in callbacks)
                {
                    _holder.Notified.Add(callback);
                    callback.SurfaceCreated(_holder);
                }
                foreach (var callback in callbacks)
                {
                    callback.SurfaceChanged(_holder, DefaultFormat, SurfaceWidth, SurfaceHeight);
                }
            });
        }

        /// <summary>
        /// Destroys the surface (SurfaceDestroyed to every callback) before the detach goes on.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            _attached = false;
            _attachToken++;
            if (_created)
            {
                _created = false;
                foreach (var callback in _holder.Callbacks)
                {
                    callback.SurfaceDestroyed(_holder);
                }
                _holder.Surface.SetValid(false);
                _holder.Notified.Clear();
            }
            base.OnDetachedFromWindow();
        }

        int SurfaceWidth
        {
            get { return Width > 0 && Height > 0 ? Width : TextureView.FallbackWidth; }
        }

        int SurfaceHeight
        {
            get { return Width > 0 && Height > 0 ? Height : TextureView.FallbackHeight; }
        }

        /// <summary>
        /// A callback added while the surface exists is told of it on the looper: the stand-in
        /// makes the surface on attach, where a phone makes it after the window's first
        /// traversal, so registrations made then (in OnResume) still hear of it.
        /// </summary>
        void CatchUp(ISurfaceHolderCallback callback)
        {
            var token = _attachToken;
            Post(() =>
            {
                if (token != _attachToken || !_created || !_holder.Callbacks.Contains(callback) || _holder.Notified.Contains(callback))
                {
                    return;
                }
                _holder.Notified.Add(callback);
                callback.SurfaceCreated(_holder);
                callback.SurfaceChanged(_holder, DefaultFormat, SurfaceWidth, SurfaceHeight);
            });
        }

        sealed class SurfaceHolder : Java.Lang.Object, ISurfaceHolder
        {
            readonly SurfaceView _view;
            readonly List<ISurfaceHolderCallback> _callbacks = new List<ISurfaceHolderCallback>();
            readonly Surface _surface = new Surface();

            internal SurfaceHolder(SurfaceView view)
            {
                _view = view;
            }

            /// <summary>
            /// Callbacks told of the current surface.
            /// </summary>
            internal readonly HashSet<ISurfaceHolderCallback> Notified = new HashSet<ISurfaceHolderCallback>();

            /// <summary>
            /// A copy of the callbacks, so they may remove themselves while being called.
            /// </summary>
            internal List<ISurfaceHolderCallback> Callbacks
            {
                get { return new List<ISurfaceHolderCallback>(_callbacks); }
            }

            public Surface Surface
            {
                get { return _surface; }
            }

            public void AddCallback(ISurfaceHolderCallback callback)
            {
                if (callback == null || _callbacks.Contains(callback))
                {
                    return;
                }
                _callbacks.Add(callback);
                if (_view._created)
                {
                    _view.CatchUp(callback);
                }
            }

            public void RemoveCallback(ISurfaceHolderCallback callback)
            {
                _callbacks.Remove(callback);
                Notified.Remove(callback);
            }
        }
    }

    /// <summary>
    /// A view that shows a video stream through a SurfaceTexture. Once attached to a window it
    /// raises SurfaceTextureAvailable on the looper with a new texture and its size; detaching
    /// releases the texture.
    /// </summary>
    public class TextureView : View
    {
        internal const int FallbackWidth = 1080;
        internal const int FallbackHeight = 608;

        SurfaceTexture _surfaceTexture;
        bool _attached;
        int _attachToken;

        /// <summary>
        /// A texture view made in code.
        /// </summary>
        public TextureView(Context context) : base(context)
        {
        }

        /// <summary>
        /// A texture view made from a layout.
        /// </summary>
        public TextureView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// A texture view made from a layout with a default style.
        /// </summary>
        public TextureView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// Arguments of SurfaceTextureAvailable.
        /// </summary>
        public class SurfaceTextureAvailableEventArgs : EventArgs
        {
            /// <summary>
            /// A texture that is ready, with its size.
            /// </summary>
            public SurfaceTextureAvailableEventArgs(Android.Graphics.SurfaceTexture surface, int width, int height)
            {
                Surface = surface;
                Width = width;
                Height = height;
            }

            /// <summary>
            /// The texture.
            /// </summary>
            public Android.Graphics.SurfaceTexture Surface { get; private set; }

            /// <summary>
            /// Its width in pixels.
            /// </summary>
            public int Width { get; private set; }

            /// <summary>
            /// Its height in pixels.
            /// </summary>
            public int Height { get; private set; }
        }

        /// <summary>
        /// Raised on the looper once the view is attached and its texture is ready.
        /// </summary>
        public event EventHandler<SurfaceTextureAvailableEventArgs> SurfaceTextureAvailable;

        /// <summary>
        /// Whether the texture is ready.
        /// </summary>
        public bool IsAvailable
        {
            get { return _surfaceTexture != null; }
        }

        /// <summary>
        /// The texture, or null until it is ready.
        /// </summary>
        public Android.Graphics.SurfaceTexture SurfaceTexture
        {
            get { return _surfaceTexture; }
        }

        /// <summary>
        /// Makes the texture on the looper, after the attach (and layout) has finished, with the
        /// view's size (1080x608 while it has none).
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            _attached = true;
            var token = ++_attachToken;
            Post(() =>
            {
                if (token != _attachToken || !_attached || _surfaceTexture != null)
                {
                    return;
                }
                var width = Width > 0 && Height > 0 ? Width : FallbackWidth;
                var height = Width > 0 && Height > 0 ? Height : FallbackHeight;
                _surfaceTexture = new Android.Graphics.SurfaceTexture(0);
                var handler = SurfaceTextureAvailable;
                if (handler != null)
                {
                    handler(this, new SurfaceTextureAvailableEventArgs(_surfaceTexture, width, height));
                }
            });
        }

        /// <summary>
        /// Releases the texture; a later attach makes a new one.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            _attached = false;
            _attachToken++;
            if (_surfaceTexture != null)
            {
                _surfaceTexture.Release();
                _surfaceTexture = null;
            }
            base.OnDetachedFromWindow();
        }
    }
}
