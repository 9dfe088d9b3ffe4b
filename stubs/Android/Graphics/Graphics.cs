// Stand-in for Android.Graphics: Color, Bitmap, BitmapFactory, Canvas, Paint, Typeface and their
// helpers hand on to SkiaSharp. A Canvas draws only into a Bitmap; views are never drawn.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>
    /// An ARGB colour.
    /// </summary>
    public struct Color
    {
        readonly int _argb;

        public Color(int argb)
        {
            _argb = argb;
        }

        public Color(int a, int r, int g, int b)
        {
            _argb = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
        }

        public byte A { get { return (byte)(_argb >> 24); } }
        public byte R { get { return (byte)(_argb >> 16); } }
        public byte G { get { return (byte)(_argb >> 8); } }
        public byte B { get { return (byte)_argb; } }

        public static Color Black { get { return new Color(unchecked((int)0xff000000)); } }
        public static Color White { get { return new Color(unchecked((int)0xffffffff)); } }
        public static Color Transparent { get { return new Color(0); } }

        /// <summary>
        /// Parses #RGB, #ARGB, #RRGGBB and #AARRGGBB.
        /// </summary>
        public static Color ParseColor(string colorString)
        {
            // Unlike Android's ParseColor, this stub accepts three- and four-digit forms and hex
            // without a leading '#', but no colour names.
            var hex = colorString.Trim().TrimStart('#');
            if (hex.Length == 3 || hex.Length == 4)
            {
                hex = string.Concat(System.Linq.Enumerable.Select(hex, c => new string(c, 2)));
            }
            var value = Convert.ToUInt32(hex, 16);
            if (hex.Length == 6)
            {
                value |= 0xff000000;
            }
            return new Color(unchecked((int)value));
        }

        public static implicit operator int(Color color)
        {
            return color._argb;
        }

        internal SKColor ToSKColor()
        {
            return new SKColor(R, G, B, A);
        }

        public override string ToString()
        {
            return "#" + ((uint)_argb).ToString("x8");
        }
    }

    public enum TypefaceStyle
    {
        Normal = 0
    }

    /// <summary>
    /// A font face, loaded from a file or an asset.
    /// </summary>
    public class Typeface : Java.Lang.Object
    {
        internal Typeface(SKTypeface native, string source)
        {
            Native = native;
            Source = source;
        }

        internal SKTypeface Native { get; private set; }

        /// <summary>
        /// The file the face was read from, or the family name.
        /// </summary>
        public string Source { get; private set; }

        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            return CreateFromFile(mgr.PathOf(path));
        }

        public static Typeface CreateFromFile(string path)
        {
            var native = SKTypeface.FromFile(path);
            if (native == null)
            {
                throw new Java.Lang.RuntimeException("native typeface cannot be made");
            }
            return new Typeface(native, path);
        }

        public override string ToString()
        {
            return System.IO.Path.GetFileName(Source);
        }
    }

    /// <summary>
    /// A bitmap in memory, held by SkiaSharp.
    /// </summary>
    public sealed class Bitmap : Java.Lang.Object
    {
        public enum CompressFormat
        {
            Jpeg = 0,
            Png = 1,
            Webp = 2
        }

        internal Bitmap(SKBitmap native)
        {
            Native = native;
        }

        internal SKBitmap Native { get; private set; }

        public int Width
        {
            // After Recycle this throws, since Native is null, while Android still returns the
            // width of a recycled bitmap.
            get { return Native.Width; }
        }

        public int Height
        {
            get { return Native.Height; }
        }

        public bool IsRecycled
        {
            get { return Native == null; }
        }

        public void Recycle()
        {
            if (Native != null)
            {
                Native.Dispose();
                Native = null;
            }
        }

        /// <summary>
        /// A region of the source, transformed by the matrix.
        /// </summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // The filter argument is ignored here, unlike Android, which uses it to smooth the
            // transformed pixels.
            var region = new SKRect(x, y, x + width, y + height);
            var transform = m == null ? SKMatrix.Identity : m.Native;
            var bounds = transform.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
            using (var canvas = new SKCanvas(result))
            {
                canvas.Translate(-bounds.Left, -bounds.Top);
                canvas.Concat(transform);
                canvas.DrawBitmap(source.Native, region, new SKRect(0, 0, width, height));
            }
            return new Bitmap(result);
        }

        /// <summary>
        /// Writes the bitmap as JPEG or PNG to the stream.
        /// </summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var encoding = format == CompressFormat.Png ? SKEncodedImageFormat.Png : format == CompressFormat.Webp ? SKEncodedImageFormat.Webp : SKEncodedImageFormat.Jpeg;
            using (var image = SKImage.FromBitmap(Native))
            using (var data = image.Encode(encoding, quality))
            {
                data.SaveTo(stream);
            }
            // This is true whenever Encode succeeds, whereas Android reports a failed compression
            // by returning false.
            return true;
        }
    }

    /// <summary>
    /// Decodes image files and bytes, with Android's bounds-only and sample-size options.
    /// </summary>
    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
            public string OutMimeType { get; set; }
        }

        public static Bitmap DecodeFile(string pathName)
        {
            return DecodeFile(pathName, null);
        }

        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            if (!File.Exists(pathName))
            {
                return null;
            }
            return DecodeByteArray(File.ReadAllBytes(pathName), 0, (int)new FileInfo(pathName).Length, opts);
        }

        public static Bitmap DecodeStream(Stream stream)
        {
            return DecodeStream(stream, null, null);
        }

        public static Bitmap DecodeStream(Stream stream, Rect outPadding, Options opts)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return DecodeByteArray(memory.ToArray(), 0, (int)memory.Length, opts);
            }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            return DecodeByteArray(data, offset, length, null);
        }

        /// <summary>
        /// Null when the data is no image; with InJustDecodeBounds only the out sizes are set.
        /// </summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            var bytes = new byte[length];
            Array.Copy(data, offset, bytes, 0, length);
            using (var codec = SKCodec.Create(new MemoryStream(bytes)))
            {
                if (codec == null)
                {
                    if (opts != null)
                    {
                        opts.OutWidth = -1;
                        opts.OutHeight = -1;
                    }
                    return null;
                }
                // InSampleSize is used exactly as given, so 3 shrinks by a third, while Android
                // rounds it down to a power of two, so 3 acts as 2.
                var sample = opts == null ? 1 : Math.Max(1, opts.InSampleSize);
                if (opts != null)
                {
                    opts.OutWidth = codec.Info.Width / sample;
                    opts.OutHeight = codec.Info.Height / sample;
                    opts.OutMimeType = "image/" + codec.EncodedFormat.ToString().ToLowerInvariant();
                    if (opts.InJustDecodeBounds)
                    {
                        return null;
                    }
                }
                var native = SKBitmap.Decode(bytes);
                if (native == null)
                {
                    return null;
                }
                if (sample > 1)
                {
                    var scaled = native.Resize(new SKImageInfo(Math.Max(1, native.Width / sample), Math.Max(1, native.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear));
                    native.Dispose();
                    native = scaled;
                }
                return new Bitmap(native);
            }
        }
    }

    /// <summary>
    /// Draws into a bitmap.
    /// </summary>
    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas _native;

        public Canvas(Bitmap bitmap)
        {
            _native = new SKCanvas(bitmap.Native);
        }

        public void DrawColor(Color color)
        {
            // Clear replaces the pixels, so a translucent colour is not blended over them as
            // Android's DrawColor does by default.
            _native.Clear(color.ToSKColor());
        }

        public void DrawRect(float left, float top, float right, float bottom, Paint paint)
        {
            _native.DrawRect(new SKRect(left, top, right, bottom), paint.Native);
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            _native.DrawCircle(cx, cy, radius, paint.Native);
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            _native.DrawBitmap(bitmap.Native, left, top, paint == null ? null : paint.Native);
        }
    }

    /// <summary>
    /// How to draw: colour, style, stroke and text.
    /// </summary>
    public class Paint : Java.Lang.Object
    {
        public sealed class Style : Java.Lang.Object
        {
            internal readonly SKPaintStyle Native;

            Style(SKPaintStyle native)
            {
                Native = native;
            }

            public static readonly Style Stroke = new Style(SKPaintStyle.Stroke);
        }

        internal readonly SKPaint Native = new SKPaint();

        public Paint()
        {
        }

        public Color Color
        {
            get { return new Color(Native.Color.Alpha, Native.Color.Red, Native.Color.Green, Native.Color.Blue); }
            set { Native.Color = value.ToSKColor(); }
        }

        public int Alpha
        {
            get { return Native.Color.Alpha; }
            set { Native.Color = Native.Color.WithAlpha((byte)value); }
        }

        public void SetStyle(Style style)
        {
            Native.Style = style.Native;
        }
    }

    public class Point : Java.Lang.Object
    {
    }

    public class Rect : Java.Lang.Object
    {
    }

    /// <summary>
    /// A 3x3 transform.
    /// </summary>
    public class Matrix : Java.Lang.Object
    {
        internal SKMatrix Native = SKMatrix.Identity;

        public bool PostRotate(float degrees)
        {
            Native = Native.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
            return true;
        }
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public enum Format
    {
        Translucent = -3,
        Rgb565 = 4
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>
    /// Something that can be drawn.
    /// </summary>
    public abstract class Drawable : Java.Lang.Object
    {
        public virtual int Opacity
        {
            // Android leaves Opacity abstract, while this stub answers Translucent for every
            // drawable that does not override it.
            get { return (int)Format.Translucent; }
        }

        public abstract void Draw(Canvas canvas);

        public virtual void SetAlpha(int alpha)
        {
        }

        public virtual void SetColorFilter(ColorFilter cf)
        {
        }

        public void InvalidateSelf()
        {
        }

        public void ScheduleSelf(Action what, long when)
        {
            // This posts to the main looper even when no callback is set, unlike Android, which
            // schedules only through the drawable's callback.
            Android.OS.Looper.MainLooper.Post(what, Math.Max(0, when - Android.OS.SystemClock.UptimeMillis()));
        }

        public void UnscheduleSelf(Action what)
        {
            Android.OS.Looper.MainLooper.Remove(what);
        }
    }

    public interface IAnimatable : Android.Runtime.IJavaObject
    {
        bool IsRunning { get; }
        void Start();
        void Stop();
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override void Draw(Canvas canvas)
        {
            canvas.DrawColor(Color);
        }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap)
        {
            // The resources are ignored, so the bitmap gets none of the density scaling Android
            // derives from them.
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; private set; }

        public override void Draw(Canvas canvas)
        {
            canvas.DrawBitmap(Bitmap, 0, 0, null);
        }
    }
}
