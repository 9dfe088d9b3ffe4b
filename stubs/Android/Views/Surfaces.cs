// Stand-in for Mono.Android's surfaces: Android.Views.TextureView, SurfaceView, ISurfaceHolder,
// ISurfaceHolderCallback and Surface, and Android.Graphics.SurfaceTexture. Nothing is drawn; the
// views hand out their surfaces on the looper once attached to a window, as a phone does after
// its first layout, and take them back when detached.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;

namespace Android.Graphics
{
    /// <summary>A texture that video frames stream into.</summary>
    public class SurfaceTexture : Java.Lang.Object
    {
        public SurfaceTexture(int texName)
        {
        }
    }
}

namespace Android.Views
{
    public class Surface : Java.Lang.Object
    {
        public Surface(SurfaceTexture surfaceTexture)
        {
        }
    }

    /// <summary>Told when a SurfaceView's surface is created, changes size and is destroyed.</summary>
    public interface ISurfaceHolderCallback : Android.Runtime.IJavaObject
    {
        void SurfaceCreated(ISurfaceHolder holder);

        void SurfaceChanged(ISurfaceHolder holder, Format format, int width, int height);

        void SurfaceDestroyed(ISurfaceHolder holder);
    }

    /// <summary>Holds a SurfaceView's surface and its callbacks.</summary>
    public interface ISurfaceHolder : Android.Runtime.IJavaObject
    {
        Surface Surface { get; }

        void AddCallback(ISurfaceHolderCallback callback);

        void RemoveCallback(ISurfaceHolderCallback callback);
    }

    /// <summary>
    /// A view with its own surface, and its own holder: after attach, each callback hears on the
    /// looper of SurfaceCreated and SurfaceChanged; detaching destroys the surface.
    /// </summary>
    public class SurfaceView : View, ISurfaceHolder
    {
        readonly List<ISurfaceHolderCallback> _callbacks = new List<ISurfaceHolderCallback>();
        readonly HashSet<ISurfaceHolderCallback> _told = new HashSet<ISurfaceHolderCallback>();
        readonly Surface _surface = new Surface(null);
        int _attachToken;

        public SurfaceView(Context context) : base(context)
        {
        }

        public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public SurfaceView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public ISurfaceHolder Holder
        {
            get { return this; }
        }

        Surface ISurfaceHolder.Surface
        {
            get { return _surface; }
        }

        void ISurfaceHolder.AddCallback(ISurfaceHolderCallback callback)
        {
            if (!_callbacks.Contains(callback))
            {
                _callbacks.Add(callback);
                Tell();
            }
        }

        void ISurfaceHolder.RemoveCallback(ISurfaceHolderCallback callback)
        {
            _callbacks.Remove(callback);
            _told.Remove(callback);
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            _attachToken++;
            Tell();
        }

        protected override void OnDetachedFromWindow()
        {
            _attachToken++;
            foreach (var callback in _callbacks.ToArray())
            {
                if (_told.Remove(callback))
                {
                    callback.SurfaceDestroyed(this);
                }
            }
            base.OnDetachedFromWindow();
        }

        /// <summary>Tells callbacks not yet told of the surface, on the looper.</summary>
        void Tell()
        {
            var token = _attachToken;
            Post(() =>
            {
                var sized = Width > 0 && Height > 0;
                foreach (var callback in _callbacks.ToArray())
                {
                    if (token == _attachToken && IsAttachedToWindow && _callbacks.Contains(callback) && _told.Add(callback))
                    {
                        callback.SurfaceCreated(this);
                        callback.SurfaceChanged(this, Format.Rgb565, sized ? Width : 1080, sized ? Height : 608);
                    }
                }
            });
        }
    }

    /// <summary>
    /// A view that shows a video stream through a SurfaceTexture: once attached it raises
    /// SurfaceTextureAvailable on the looper; detaching drops the texture.
    /// </summary>
    public class TextureView : View
    {
        int _attachToken;

        public TextureView(Context context) : base(context)
        {
        }

        public class SurfaceTextureAvailableEventArgs : EventArgs
        {
            public Android.Graphics.SurfaceTexture Surface { get; set; }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public event EventHandler<SurfaceTextureAvailableEventArgs> SurfaceTextureAvailable;

        public bool IsAvailable
        {
            get { return SurfaceTexture != null; }
        }

        public Android.Graphics.SurfaceTexture SurfaceTexture { get; private set; }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            var token = ++_attachToken;
            Post(() =>
            {
                if (token == _attachToken && SurfaceTexture == null)
                {
                    var sized = Width > 0 && Height > 0;
                    SurfaceTexture = new Android.Graphics.SurfaceTexture(0);
                    SurfaceTextureAvailable?.Invoke(this, new SurfaceTextureAvailableEventArgs { Surface = SurfaceTexture, Width = sized ? Width : 1080, Height = sized ? Height : 608 });
                }
            });
        }

        protected override void OnDetachedFromWindow()
        {
            _attachToken++;
            SurfaceTexture = null;
            base.OnDetachedFromWindow();
        }
    }
}
