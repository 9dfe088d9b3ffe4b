// Stand-in for Android.Views' ViewGroup, Window and ViewTreeObserver: children, layout params and
// a plain measure pass (a child fills, wraps or keeps its fixed size; linear layouts stack).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Util;

namespace Android.Views
{
    /// <summary>
    /// A view holding others.
    /// </summary>
    public class ViewGroup : View, IViewParent
    {
        /// <summary>
        /// Children are kept in order. Adding a child to an attached group attaches it and requests
        /// a layout, and the window runs at most one pending traversal: it measures the content at
        /// screen size, lays it out and raises global layout. Android's ViewGroup is abstract, but
        /// this one measures every child in the whole group, places each at its top-left padding
        /// and wraps the largest.
        /// </summary>
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }

        readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ViewGroup(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public int ChildCount
        {
            get { return _children.Count; }
        }

        public View GetChildAt(int index)
        {
            return index >= 0 && index < _children.Count ? _children[index] : null;
        }

        public int IndexOfChild(View child)
        {
            return _children.IndexOf(child);
        }

        internal IEnumerable<View> Children
        {
            get { return _children.ToList(); }
        }

        public virtual void AddView(View child)
        {
            AddView(child, -1);
        }

        public virtual void AddView(View child, int index)
        {
            AddView(child, index, child.LayoutParameters ?? GenerateDefaultLayoutParams());
        }

        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            if (child.Parent != null)
            {
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }
            // The params are stored as given, while Android first checks them and converts any
            // that the group does not accept.
            child.LayoutParameters = @params;
            child._parent = this;
            // An index beyond the child count appends here, while Android throws an
            // IndexOutOfBoundsException.
            if (index < 0 || index > _children.Count)
            {
                _children.Add(child);
            }
            else
            {
                _children.Insert(index, child);
            }
            if (_window != null)
            {
                child.DispatchAttachedToWindow(_window);
            }
            RequestLayout();
        }

        public virtual void RemoveView(View view)
        {
            if (_children.Remove(view))
            {
                Detach(view);
            }
        }

        public virtual void RemoveAllViews()
        {
            foreach (var child in _children.ToList())
            {
                _children.Remove(child);
                Detach(child);
            }
        }

        void Detach(View child)
        {
            child._parent = null;
            if (child._window != null)
            {
                child.DispatchDetachedFromWindow();
            }
            RequestLayout();
        }

        protected virtual LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        }

        public override View FindViewById(int id)
        {
            if (Id == id)
            {
                return this;
            }
            foreach (var child in _children)
            {
                var found = child.FindViewById(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal override void DispatchAttachedToWindow(Window window)
        {
            base.DispatchAttachedToWindow(window);
            foreach (var child in _children.ToList())
            {
                child.DispatchAttachedToWindow(window);
            }
        }

        internal override void DispatchDetachedFromWindow()
        {
            foreach (var child in _children.ToList())
            {
                child.DispatchDetachedFromWindow();
            }
            base.DispatchDetachedFromWindow();
        }

        /// <summary>
        /// The spec for a child from this group's spec and the child's requested size.
        /// </summary>
        public static int GetChildMeasureSpec(int spec, int padding, int childDimension)
        {
            var size = Math.Max(0, MeasureSpec.GetSize(spec) - padding);
            var mode = MeasureSpec.GetMode(spec);
            if (childDimension >= 0)
            {
                return MeasureSpec.MakeMeasureSpec(childDimension, MeasureSpecMode.Exactly);
            }
            if (childDimension == LayoutParams.MatchParent)
            {
                // Under an AtMost spec, a MatchParent child gets Exactly here, where Android gives
                // AtMost with the same size.
                return MeasureSpec.MakeMeasureSpec(size, mode == MeasureSpecMode.Unspecified ? MeasureSpecMode.Unspecified : MeasureSpecMode.Exactly);
            }
            return MeasureSpec.MakeMeasureSpec(size, mode == MeasureSpecMode.Unspecified ? MeasureSpecMode.Unspecified : MeasureSpecMode.AtMost);
        }

        protected void MeasureChild(View child, int parentWidthMeasureSpec, int parentHeightMeasureSpec)
        {
            var lp = child.LayoutParameters ?? GenerateDefaultLayoutParams();
            child.Measure(GetChildMeasureSpec(parentWidthMeasureSpec, PaddingLeft + PaddingRight, lp.Width), GetChildMeasureSpec(parentHeightMeasureSpec, PaddingTop + PaddingBottom, lp.Height));
        }

        protected void MeasureChildren(int widthMeasureSpec, int heightMeasureSpec)
        {
            foreach (var child in _children)
            {
                if (child.Visibility != ViewStates.Gone)
                {
                    MeasureChild(child, widthMeasureSpec, heightMeasureSpec);
                }
            }
        }

        /// <summary>
        /// Children overlap: each is measured in the whole group, which wraps the largest.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            MeasureChildren(widthMeasureSpec, heightMeasureSpec);
            var width = 0;
            var height = 0;
            foreach (var child in _children.Where(child => child.Visibility != ViewStates.Gone))
            {
                width = Math.Max(width, child.MeasuredWidth);
                height = Math.Max(height, child.MeasuredHeight);
            }
            SetMeasuredDimension(ResolveSize(width + PaddingLeft + PaddingRight, widthMeasureSpec), ResolveSize(height + PaddingTop + PaddingBottom, heightMeasureSpec));
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            foreach (var child in _children.Where(child => child.Visibility != ViewStates.Gone))
            {
                child.Layout(PaddingLeft, PaddingTop, PaddingLeft + child.MeasuredWidth, PaddingTop + child.MeasuredHeight);
            }
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        DrawsSystemBarBackgrounds = -2147483648
    }

    [Flags]
    public enum SoftInput
    {
        StateAlwaysHidden = 3,
        StateAlwaysVisible = 5,
        AdjustResize = 16,
        AdjustNothing = 48
    }

    /// <summary>
    /// An activity's window: its content view, its flags and one layout traversal at a time.
    /// </summary>
    public class Window : Java.Lang.Object
    {
        readonly Android.App.Activity _activity;
        readonly ViewTreeObserver _observer = new ViewTreeObserver();
        readonly Android.OS.Binder _token = new Android.OS.Binder();
        View _content;
        bool _traversalScheduled;

        internal Window(Android.App.Activity activity)
        {
            _activity = activity;
        }

        public WindowManagerFlags Flags { get; private set; }
        public SoftInput SoftInputMode { get; private set; }

        internal ViewTreeObserver Observer
        {
            get { return _observer; }
        }

        internal Android.OS.IBinder Token
        {
            get { return _token; }
        }

        internal View Content
        {
            get { return _content; }
        }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }

        public void SetSoftInputMode(SoftInput mode)
        {
            SoftInputMode = mode;
        }

        /// <summary>
        /// This is empty here, while Android sets the drawable as the window's background.
        /// </summary>
        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable)
        {
        }

        internal void SetContentView(View view)
        {
            if (_content != null)
            {
                _content.DispatchDetachedFromWindow();
            }
            _content = view;
            if (view.LayoutParameters == null)
            {
                view.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            }
            view.DispatchAttachedToWindow(this);
            ScheduleTraversal();
        }

        public View FindViewById(int id)
        {
            return _content == null ? null : _content.FindViewById(id);
        }

        /// <summary>
        /// Layout passes run at most once a frame, as with the display's vsync.
        /// </summary>
        const long FrameMillis = 16;

        internal void ScheduleTraversal()
        {
            if (!_traversalScheduled && Android.OS.Looper.MainLooper != null)
            {
                _traversalScheduled = true;
                Android.OS.Looper.MainLooper.Post(PerformTraversal, FrameMillis);
            }
        }

        /// <summary>
        /// Measures and lays out the content on the whole screen, then raises global layout.
        /// </summary>
        internal void PerformTraversal()
        {
            _traversalScheduled = false;
            if (_content == null)
            {
                return;
            }
            _content.Measure(View.MeasureSpec.MakeMeasureSpec(Android.Device.Device.ScreenWidth, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(Android.Device.Device.ScreenHeight, MeasureSpecMode.Exactly));
            _content.Layout(0, 0, _content.MeasuredWidth, _content.MeasuredHeight);
            _observer.DispatchGlobalLayout();
        }
    }

    /// <summary>
    /// Listeners for the window's layout passes.
    /// </summary>
    public sealed class ViewTreeObserver : Java.Lang.Object
    {
        public interface IOnGlobalLayoutListener : Android.Runtime.IJavaObject
        {
            void OnGlobalLayout();
        }

        readonly List<IOnGlobalLayoutListener> _listeners = new List<IOnGlobalLayoutListener>();

        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            _listeners.Add(listener);
        }

        public void RemoveOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            _listeners.Remove(listener);
        }

        internal void Merge(ViewTreeObserver other)
        {
            _listeners.AddRange(other._listeners);
        }

        internal void DispatchGlobalLayout()
        {
            foreach (var listener in _listeners.ToList())
            {
                listener.OnGlobalLayout();
            }
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        Outside = 4,
        PointerUp = 6,
        Mask = 255
    }

    /// <summary>
    /// A touch at a point.
    /// </summary>
    public sealed class MotionEvent : Java.Lang.Object
    {
        readonly float _x;
        readonly float _y;

        MotionEvent(MotionEventActions action, float x, float y, long downTime, long eventTime)
        {
            Action = action;
            _x = x;
            _y = y;
            DownTime = downTime;
            EventTime = eventTime;
        }

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
        {
            return new MotionEvent(action, x, y, downTime, eventTime);
        }

        public MotionEventActions Action { get; private set; }

        public MotionEventActions ActionMasked
        {
            get { return Action & MotionEventActions.Mask; }
        }

        public long DownTime { get; private set; }
        public long EventTime { get; private set; }

        public int ActionIndex
        {
            get { return 0; }
        }

        public int GetPointerId(int pointerIndex)
        {
            return 0;
        }

        public int FindPointerIndex(int pointerId)
        {
            return pointerId == 0 ? 0 : -1;
        }

        public float GetX()
        {
            return _x;
        }

        public float GetY()
        {
            return _y;
        }

        /// <summary>
        /// The index is ignored here, while Android throws for an index outside the event's
        /// pointers.
        /// </summary>
        public float GetX(int pointerIndex)
        {
            return _x;
        }

        public float GetY(int pointerIndex)
        {
            return _y;
        }
    }
}
