// Stand-in for Android.Views' View and ViewGroup: views keep their state, listeners and events;
// a plain measure and layout pass sizes them. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android.Views
{
    /// <summary>
    /// Views keep their state and listeners, and raise their events only when PerformClick,
    /// PerformLongClick, DispatchTouchEvent or RequestFocus is called. Changing an attached view's
    /// visibility or layout params makes its window schedule a traversal, which calls Measure and
    /// then Layout. Nothing is drawn.
    /// </summary>
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        CenterHorizontal = 1,
        Center = 17
    }

    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 1073741824,
        AtMost = -2147483648
    }

    public interface IViewParent : Android.Runtime.IJavaObject
    {
    }

    /// <summary>
    /// A view on the screen: it keeps its state and raises its events; the device prints it.
    /// </summary>
    public partial class View : Java.Lang.Object
    {
        public interface IOnTouchListener : Android.Runtime.IJavaObject
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode)
            {
                return (size & 0x3fffffff) | (int)mode;
            }

            public static int GetSize(int measureSpec)
            {
                return measureSpec & 0x3fffffff;
            }

            public static MeasureSpecMode GetMode(int measureSpec)
            {
                return (MeasureSpecMode)(measureSpec & unchecked((int)0xc0000000));
            }
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }
            public MotionEvent Event { get; private set; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus)
            {
                HasFocus = hasFocus;
            }

            public bool HasFocus { get; private set; }
        }

        readonly Context _context;
        ViewStates _visibility = ViewStates.Visible;
        ViewGroup.LayoutParams _layoutParams;
        ViewTreeObserver _observer;
        IOnTouchListener _touchListener;
        internal IViewParent _parent;
        internal Window _window;
        internal readonly IAttributeSet _attributes;
        int _left, _top, _right, _bottom, _measuredWidth, _measuredHeight;
        bool _enabled = true;

        public View(Context context)
        {
            _context = context;
        }

        public View(Context context, IAttributeSet attrs) : this(context, attrs, 0)
        {
        }

        public View(Context context, IAttributeSet attrs, int defStyle)
        {
            _context = context;
            _attributes = attrs;
            var xml = attrs as XmlAttributeSet;
            if (xml != null)
            {
                xml.ApplyTo(this);
            }
        }

        public Context Context
        {
            get { return _context; }
        }

        public Android.Content.Res.Resources Resources
        {
            get { return _context.Resources; }
        }

        /// <summary>
        /// An unset id is 0 here, where Android uses NO_ID (-1), so FindViewById(0) returns the
        /// first view with no id set.
        /// </summary>
        public int Id { get; set; }

        public Java.Lang.Object Tag { get; set; }

        public virtual ViewStates Visibility
        {
            get { return _visibility; }
            set
            {
                if (_visibility != value)
                {
                    _visibility = value;
                    RequestLayout();
                }
            }
        }

        public virtual bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool Clickable { get; set; }
        public bool Focusable { get; set; }
        public virtual bool Selected { get; set; }
        public bool Pressed { get; set; }
        public float TranslationX { get; set; }
        public float TranslationY { get; set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public Drawable Background { get; set; }
        public virtual int ScrollX { get; set; }
        public virtual int ScrollY { get; set; }
        public bool HasFocus { get; internal set; }
        public bool HorizontalScrollBarEnabled { get; set; }
        public bool VerticalScrollBarEnabled { get; set; }
        public int MinimumWidth { get; private set; }
        public int MinimumHeight { get; private set; }

        public int MeasuredHeightAndState
        {
            get { return _measuredHeight; }
        }

        public void SetWillNotDraw(bool willNotDraw)
        {
        }

        public void SetMinimumWidth(int minWidth)
        {
            MinimumWidth = minWidth;
        }

        public virtual ViewGroup.LayoutParams LayoutParameters
        {
            get { return _layoutParams; }
            // Null is stored here, while Android throws a NullPointerException for null layout
            // parameters.
            set
            {
                _layoutParams = value;
                RequestLayout();
            }
        }

        public IViewParent Parent
        {
            get { return _parent; }
        }

        public Android.OS.IBinder WindowToken
        {
            get { return _window == null ? null : _window.Token; }
        }

        public bool IsAttachedToWindow
        {
            get { return _window != null; }
        }

        public int Left { get { return _left; } }
        public int Top { get { return _top; } }
        public int Right { get { return _right; } }
        public int Bottom { get { return _bottom; } }
        public int Width { get { return _right - _left; } }
        public int Height { get { return _bottom - _top; } }
        public int MeasuredWidth { get { return _measuredWidth; } }
        public int MeasuredHeight { get { return _measuredHeight; } }

        public ViewTreeObserver ViewTreeObserver
        {
            get
            {
                if (_window != null)
                {
                    return _window.Observer;
                }
                return _observer ?? (_observer = new ViewTreeObserver());
            }
        }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public void SetOnTouchListener(IOnTouchListener listener)
        {
            _touchListener = listener;
        }

        internal bool HasClickHandler
        {
            get { return Click != null; }
        }

        /// <summary>
        /// Raises the click event; false when there is no handler.
        /// </summary>
        public virtual bool PerformClick()
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
                return true;
            }
            return false;
        }

        public virtual bool PerformLongClick()
        {
            var handled = false;
            if (LongClick != null)
            {
                var args = new LongClickEventArgs(true);
                LongClick(this, args);
                handled |= args.Handled;
            }
            return handled;
        }

        /// <summary>
        /// Delivers a touch: the touch listener and event first, then OnTouchEvent.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            // Here the listener runs even for a disabled view; Android calls it only when the view
            // is enabled.
            if (_touchListener != null && _touchListener.OnTouch(this, e))
            {
                return true;
            }
            if (Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                if (args.Handled)
                {
                    return true;
                }
            }
            return OnTouchEvent(e);
        }

        /// <summary>
        /// This always returns false here. On Android, a clickable or long-clickable view consumes
        /// the touch and performs its click when the finger lifts.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            return false;
        }

        /// <summary>
        /// Unlike Android, Focusable and visibility are not checked, no other view loses focus, and
        /// FocusChange fires even if the view already had focus.
        /// </summary>
        public virtual bool RequestFocus()
        {
            HasFocus = true;
            if (FocusChange != null)
            {
                FocusChange(this, new FocusChangeEventArgs(true));
            }
            return true;
        }

        /// <summary>
        /// No layout is requested here, while Android requests one when the padding changes.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetBackgroundColor(Color color)
        {
            Background = new ColorDrawable(color);
        }

        public void SetBackgroundResource(int resId)
        {
            Background = resId == 0 ? null : Resources.GetDrawable(resId);
        }

        public virtual View FindViewById(int id)
        {
            return Id == id ? this : null;
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public void Invalidate()
        {
        }

        public virtual void RequestLayout()
        {
            if (_window != null)
            {
                _window.ScheduleTraversal();
            }
        }

        /// <summary>
        /// Android only marks the view for the next layout, without asking for one; here it
        /// schedules a traversal.
        /// </summary>
        public void ForceLayout()
        {
            RequestLayout();
        }

        /// <summary>
        /// The action goes to the main looper even before attach, while Android holds a detached
        /// view's posts until it is attached.
        /// </summary>
        public bool Post(Action action)
        {
            Android.OS.Looper.MainLooper.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Android.OS.Looper.MainLooper.Post(action, delayMillis);
            return true;
        }

        public bool RemoveCallbacks(Action action)
        {
            Android.OS.Looper.MainLooper.Remove(action);
            return true;
        }

        public void StartAnimation(Android.Views.Animations.Animation animation)
        {
            animation.Run(this);
        }

        public static View Inflate(Context context, int resource, ViewGroup root)
        {
            return new LayoutInflater(context).Inflate(resource, root);
        }

        #region Measure and layout

        /// <summary>
        /// OnMeasure runs on every call here. Android skips it when the specs are unchanged and no
        /// layout was forced, and it throws if OnMeasure set no dimension.
        /// </summary>
        public void Measure(int widthMeasureSpec, int heightMeasureSpec)
        {
            OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            SetMeasuredDimension(GetDefaultSize(SuggestedMinimumWidth, widthMeasureSpec), GetDefaultSize(SuggestedMinimumHeight, heightMeasureSpec));
        }

        /// <summary>
        /// Android also uses the background's minimum width when that is larger; here the
        /// background is ignored.
        /// </summary>
        protected int SuggestedMinimumWidth
        {
            get { return MinimumWidth; }
        }

        protected int SuggestedMinimumHeight
        {
            get { return MinimumHeight; }
        }

        public static int GetDefaultSize(int size, int measureSpec)
        {
            return MeasureSpec.GetMode(measureSpec) == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(measureSpec);
        }

        public static int ResolveSize(int size, int measureSpec)
        {
            switch (MeasureSpec.GetMode(measureSpec))
            {
                case MeasureSpecMode.Exactly:
                    return MeasureSpec.GetSize(measureSpec);
                case MeasureSpecMode.AtMost:
                    return Math.Min(size, MeasureSpec.GetSize(measureSpec));
                default:
                    return size;
            }
        }

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            _measuredWidth = measuredWidth;
            _measuredHeight = measuredHeight;
        }

        public void Layout(int l, int t, int r, int b)
        {
            var changed = l != _left || t != _top || r != _right || b != _bottom;
            var oldWidth = Width;
            var oldHeight = Height;
            var oldLeft = _left;
            var oldTop = _top;
            var oldRight = _right;
            var oldBottom = _bottom;
            _left = l;
            _top = t;
            _right = r;
            _bottom = b;
            if (changed && (oldWidth != Width || oldHeight != Height))
            {
                OnSizeChanged(Width, Height, oldWidth, oldHeight);
            }
            OnLayout(changed, l, t, r, b);
            if (changed)
            {
                RaiseLayoutChange(l, t, r, b, oldLeft, oldTop, oldRight, oldBottom);
            }
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
        }

        protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
        }

        protected virtual void OnDraw(Canvas canvas)
        {
        }

        #endregion

        #region Window

        internal virtual void DispatchAttachedToWindow(Window window)
        {
            _window = window;
            if (_observer != null)
            {
                window.Observer.Merge(_observer);
                _observer = null;
            }
            OnAttachedToWindow();
        }

        internal virtual void DispatchDetachedFromWindow()
        {
            OnDetachedFromWindow();
            _window = null;
        }

        protected virtual void OnAttachedToWindow()
        {
        }

        protected virtual void OnDetachedFromWindow()
        {
        }

        #endregion

        /// <summary>
        /// The name the device shows and finds this view by, when it is not its id's.
        /// </summary>
        internal virtual string IdName
        {
            get { return null; }
        }

        /// <summary>
        /// What the device prints for this view: its state beyond type and id.
        /// </summary>
        internal virtual string DescribeState()
        {
            var parts = new List<string>();
            if (!Enabled)
            {
                parts.Add("disabled");
            }
            if (Selected)
            {
                parts.Add("selected");
            }
            return string.Join(" ", parts);
        }
    }
}
