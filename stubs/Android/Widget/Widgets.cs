// Stand-in for Android.Widget's views: they keep text, images, progress and their events, and
// linear layouts stack their children in the measure pass. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
    /// <summary>
    /// A view that shows text.
    /// </summary>
    public class TextView : View
    {
        public enum BufferType
        {
            Normal = 0
        }

        public class EditorActionEventArgs : EventArgs
        {
            public bool Handled { get; set; }
            public ImeAction ActionId { get; private set; }
        }

        string _text = string.Empty;

        public TextView(Context context) : base(context)
        {
        }

        public TextView(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public TextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            var xml = attrs as XmlAttributeSet;
            if (xml != null && xml.Android("text") != null)
            {
                _text = xml.Resolve(xml.Android("text"));
            }
            if (xml != null && xml.Android("hint") != null)
            {
                Hint = xml.Resolve(xml.Android("hint"));
            }
        }

        public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
        public event EventHandler<TextChangedEventArgs> TextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>
        /// Setting the text raises the text-changed events, as a TextWatcher sees it on Android.
        /// </summary>
        public virtual string Text
        {
            get { return _text; }
            set { SetText(value ?? string.Empty); }
        }

        void SetText(string text)
        {
            var before = _text;
            if (BeforeTextChanged != null)
            {
                BeforeTextChanged(this, new TextChangedEventArgs(new Java.Lang.String(before), 0, before.Length, text.Length));
            }
            _text = text;
            if (TextChanged != null)
            {
                TextChanged(this, new TextChangedEventArgs(new Java.Lang.String(text), 0, before.Length, text.Length));
            }
            if (AfterTextChanged != null)
            {
                AfterTextChanged(this, new AfterTextChangedEventArgs(new Editable(text)));
            }
            RequestLayout();
        }

        public void SetText(int resid)
        {
            Text = Resources.GetString(resid);
        }

        public void SetText(string text, BufferType type)
        {
            Text = text;
        }

        public string Hint { get; set; }
        public Color CurrentTextColor { get; private set; }
        public Typeface Typeface { get; private set; }
        /// <summary>
        /// Setting this stores the number as pixels as given, while Android's setTextSize(float)
        /// reads it as scaled pixels and converts it by the display's scale.
        /// </summary>
        public float TextSize { get; set; }
        public int MaxLines { get; private set; }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color;
        }

        public void SetTypeface(Typeface tf, TypefaceStyle style)
        {
            // The style is dropped and the typeface kept as given, whereas Android applies bold or
            // italic, faking them when the typeface has no such face.
            Typeface = tf;
        }

        public void SetTextSize(ComplexUnitType unit, float size)
        {
            TextSize = TypedValue.ApplyDimension(unit, size, Resources.DisplayMetrics);
        }

        public void SetMaxLines(int maxlines)
        {
            MaxLines = maxlines;
        }

        /// <summary>
        /// Does nothing here; on Android it lets the text run wider than the view instead of
        /// wrapping.
        /// </summary>
        public void SetHorizontallyScrolling(bool whether)
        {
        }

        internal override string DescribeState()
        {
            var state = base.DescribeState();
            if (Typeface != null)
            {
                state += " font " + Typeface;
            }
            if (CurrentTextColor != 0)
            {
                state += " color " + CurrentTextColor;
            }
            return state.Trim();
        }
    }

    /// <summary>
    /// A text field.
    /// </summary>
    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
            Focusable = true;
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Focusable = true;
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            Clickable = true;
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Clickable = true;
        }

        public Button(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Clickable = true;
        }
    }

    /// <summary>
    /// A view that shows an image: it keeps the drawable, bitmap or resource given.
    /// </summary>
    public class ImageView : View
    {
        public enum ScaleType
        {
            FitCenter = 3,
            CenterCrop = 6,
            CenterInside = 7
        }

        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public ImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            var xml = attrs as XmlAttributeSet;
            if (xml != null && xml.Android("src") != null)
            {
                ImageResource = Resources.IdOf(xml.Android("src"));
            }
        }

        public Drawable Drawable { get; private set; }
        public Bitmap ImageBitmap { get; private set; }
        public int ImageResource { get; private set; }

        public void SetImageResource(int resId)
        {
            ImageResource = resId;
            ImageBitmap = null;
            Drawable = resId == 0 ? null : Resources.GetDrawable(resId);
        }

        public virtual void SetImageBitmap(Bitmap bm)
        {
            ImageBitmap = bm;
            ImageResource = 0;
            Drawable = bm == null ? null : new BitmapDrawable(Resources, bm);
        }

        public virtual void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
            ImageResource = 0;
            var bitmap = drawable as BitmapDrawable;
            ImageBitmap = bitmap == null ? null : bitmap.Bitmap;
        }

        /// <summary>
        /// The scale type is neither kept nor applied here; Android stores it and uses it to fit
        /// the image into the view.
        /// </summary>
        public void SetScaleType(ScaleType scaleType)
        {
        }

        internal override string DescribeState()
        {
            var state = base.DescribeState();
            if (ImageBitmap != null)
            {
                state = (state + " bitmap " + ImageBitmap.Width + "x" + ImageBitmap.Height).Trim();
            }
            else if (ImageResource != 0)
            {
                var name = Resources.NameOf(ImageResource);
                state = (state + " image " + (name == null ? ImageResource.ToString() : name.Value.Value)).Trim();
            }
            return state;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Clickable = true;
        }
    }

    /// <summary>
    /// A progress bar: its progress and maximum.
    /// </summary>
    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
            Max = 100;
        }

        public ProgressBar(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Max = 100;
            var xml = attrs as XmlAttributeSet;
            if (xml != null)
            {
                if (xml.Android("max") != null)
                {
                    Max = int.Parse(xml.Android("max"));
                }
                Indeterminate = xml.Android("indeterminate") == "true" || (xml.GetAttributeValue(null, "style") ?? string.Empty).IndexOf("Horizontal", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        /// <summary>
        /// Progress is stored as given, while Android's ProgressBar clamps it to the range 0 to Max
        /// and ignores it while indeterminate.
        /// </summary>
        public virtual int Progress { get; set; }
        public int Max { get; set; }
        public bool Indeterminate { get; set; }

        internal override string DescribeState()
        {
            return (base.DescribeState() + (Indeterminate ? " indeterminate" : " progress " + Progress + "/" + Max)).Trim();
        }
    }

    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1
    }

    public class FrameLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height)
            {
                Gravity = gravity;
            }

            public GravityFlags Gravity { get; set; }
        }

        public FrameLayout(Context context) : base(context)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            readonly Dictionary<LayoutRules, int> _rules = new Dictionary<LayoutRules, int>();

            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public void AddRule(LayoutRules verb)
            {
                _rules[verb] = -1;
            }

            public bool AlignWithParent { get; set; }
        }

        public RelativeLayout(Context context) : base(context)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public RelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }
    }

    public enum LayoutRules
    {
        CenterInParent = 13
    }

    /// <summary>
    /// Stacks its children along its orientation; weights share what is left.
    /// </summary>
    public class LinearLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
                Weight = weight;
            }

            public GravityFlags Gravity { get; set; }
            public float Weight { get; set; }
        }

        public LinearLayout(Context context) : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            var xml = attrs as XmlAttributeSet;
            if (xml != null && xml.Android("orientation") == "vertical")
            {
                Orientation = Orientation.Vertical;
            }
        }

        public Orientation Orientation { get; set; }
        /// <summary>
        /// Kept but never read by OnMeasure: weighted children share the rest in proportion to the
        /// sum of their own weights, whereas Android divides by WeightSum when it is positive.
        /// </summary>
        public float WeightSum { get; set; }

        /// <summary>
        /// Ignored here; Android uses the gravity to place the children inside the layout.
        /// </summary>
        public void SetGravity(GravityFlags gravity)
        {
        }

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return Orientation == Orientation.Horizontal
                ? new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
                : new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var vertical = Orientation == Orientation.Vertical;
            var available = MeasureSpec.GetSize(vertical ? heightMeasureSpec : widthMeasureSpec);
            var used = 0;
            var across = 0;
            var children = Children.Where(child => child.Visibility != ViewStates.Gone).ToList();
            var weight = 0f;
            foreach (var child in children)
            {
                var lp = child.LayoutParameters as LayoutParams;
                if (lp != null && lp.Weight > 0)
                {
                    weight += lp.Weight;
                    continue;
                }
                var left = Math.Max(0, available - used);
                if (vertical)
                {
                    MeasureChild(child, widthMeasureSpec, MeasureSpec.MakeMeasureSpec(left, MeasureSpec.GetMode(heightMeasureSpec)));
                }
                else
                {
                    MeasureChild(child, MeasureSpec.MakeMeasureSpec(left, MeasureSpec.GetMode(widthMeasureSpec)), heightMeasureSpec);
                }
                used += vertical ? child.MeasuredHeight : child.MeasuredWidth;
                across = Math.Max(across, vertical ? child.MeasuredWidth : child.MeasuredHeight);
            }
            var rest = Math.Max(0, available - used);
            foreach (var child in children)
            {
                var lp = child.LayoutParameters as LayoutParams;
                if (lp == null || lp.Weight <= 0)
                {
                    continue;
                }
                var share = (int)(rest * lp.Weight / weight);
                var along = MeasureSpec.MakeMeasureSpec(share, MeasureSpecMode.Exactly);
                if (vertical)
                {
                    child.Measure(GetChildMeasureSpec(widthMeasureSpec, 0, lp.Width), along);
                }
                else
                {
                    child.Measure(along, GetChildMeasureSpec(heightMeasureSpec, 0, lp.Height));
                }
                used += share;
                across = Math.Max(across, vertical ? child.MeasuredWidth : child.MeasuredHeight);
            }
            if (vertical)
            {
                SetMeasuredDimension(ResolveSize(across, widthMeasureSpec), ResolveSize(used, heightMeasureSpec));
            }
            else
            {
                SetMeasuredDimension(ResolveSize(used, widthMeasureSpec), ResolveSize(across, heightMeasureSpec));
            }
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            var offset = 0;
            // Children are stacked from the top-left corner with no padding, margins or gravity,
            // all of which Android's LinearLayout applies when it lays them out.
            foreach (var child in Children.Where(child => child.Visibility != ViewStates.Gone))
            {
                if (Orientation == Orientation.Vertical)
                {
                    child.Layout(0, offset, child.MeasuredWidth, offset + child.MeasuredHeight);
                    offset += child.MeasuredHeight;
                }
                else
                {
                    child.Layout(offset, 0, offset + child.MeasuredWidth, child.MeasuredHeight);
                    offset += child.MeasuredWidth;
                }
            }
        }
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context)
        {
        }

        public HorizontalScrollView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// Stored but not used: the child is not stretched to the view's width when the content is
        /// narrower, as Android does when this is true.
        /// </summary>
        public bool FillViewport { get; set; }

        /// <summary>
        /// The content is as wide as it asks, however wide the view.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            foreach (var child in Children)
            {
                child.Measure(MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified), GetChildMeasureSpec(heightMeasureSpec, 0, child.LayoutParameters == null ? LayoutParams.MatchParent : child.LayoutParameters.Height));
            }
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), ResolveSize(Children.Select(child => child.MeasuredHeight).DefaultIfEmpty(0).Max(), heightMeasureSpec));
        }

        public void ScrollTo(int x, int y)
        {
            // The offsets are stored as given; Android's HorizontalScrollView clamps them so the
            // view cannot scroll past its content.
            ScrollX = x;
            ScrollY = y;
        }
    }

    /// <summary>
    /// Empty space of a set size.
    /// </summary>
    public class Space : View
    {
        public Space(Context context) : base(context)
        {
        }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(Java.Lang.ICharSequence text, int start, int beforeCount, int afterCount)
        {
            Text = text;
            Start = start;
            BeforeCount = beforeCount;
            AfterCount = afterCount;
        }

        public Java.Lang.ICharSequence Text { get; private set; }
        public int Start { get; private set; }
        public int BeforeCount { get; private set; }
        public int AfterCount { get; private set; }
    }

    public class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs(IEditable editable)
        {
            Editable = editable;
        }

        public IEditable Editable { get; private set; }
    }

    public interface IEditable : Java.Lang.ICharSequence
    {
    }

    /// <summary>
    /// Only a copy of the text at the time of the change; on Android the Editable passed to
    /// afterTextChanged is the view's own buffer and can be changed in place.
    /// </summary>
    internal sealed class Editable : Java.Lang.Object, IEditable
    {
        readonly string _text;

        public Editable(string text)
        {
            _text = text;
        }

        public IEnumerator<char> GetEnumerator() { return _text.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _text.GetEnumerator(); }
        public override string ToString() { return _text; }
    }
}

namespace Android.Webkit
{
    /// <summary>
    /// Shows the address it loads; it fetches nothing.
    /// </summary>
    public class WebView : Android.Widget.FrameLayout
    {
        public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Url { get; private set; }

        public void LoadUrl(string url)
        {
            Url = url;
        }

        internal override string DescribeState()
        {
            return ("url " + Url + " " + base.DescribeState()).Trim();
        }
    }
}
