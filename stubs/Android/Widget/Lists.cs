// Stand-in for Android.Widget's adapter views: a list or grid makes views from its adapter for
// the positions on screen (from its first visible position), and rebuilds them when the data set
// changes or it is scrolled.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Database;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public interface IAdapter : Android.Runtime.IJavaObject
    {
        int Count { get; }
        long GetItemId(int position);
        int GetItemViewType(int position);
        View GetView(int position, View convertView, ViewGroup parent);
        void RegisterDataSetObserver(DataSetObserver observer);
        void UnregisterDataSetObserver(DataSetObserver observer);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
    }

    /// <summary>
    /// An adapter with observers for its data set.
    /// </summary>
    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        readonly List<DataSetObserver> _observers = new List<DataSetObserver>();

        protected BaseAdapter()
        {
        }

        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual int GetItemViewType(int position) { return 0; }
        public virtual int ViewTypeCount { get { return 1; } }

        public void RegisterDataSetObserver(DataSetObserver observer)
        {
            lock (_observers)
            {
                // Duplicates and null are added without complaint here, whereas Android's
                // DataSetObservable throws for a null observer or one that is already registered.
                _observers.Add(observer);
            }
        }

        public void UnregisterDataSetObserver(DataSetObserver observer)
        {
            lock (_observers)
            {
                // Removing an observer that was never registered does nothing here; Android's
                // DataSetObservable throws IllegalStateException for it.
                _observers.Remove(observer);
            }
        }

        public virtual void NotifyDataSetChanged()
        {
            List<DataSetObserver> observers;
            lock (_observers)
            {
                observers = _observers.ToList();
            }
            // Observers are called in registration order from a copy of the list; Android's
            // DataSetObservable walks its observers in reverse order.
            foreach (var observer in observers)
            {
                observer.OnChanged();
            }
        }

        public virtual void NotifyDataSetInvalidated()
        {
            List<DataSetObserver> observers;
            lock (_observers)
            {
                observers = _observers.ToList();
            }
            foreach (var observer in observers)
            {
                observer.OnInvalidated();
            }
        }
    }

    /// <summary>
    /// An adapter of managed items.
    /// </summary>
    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
    }

    /// <summary>
    /// Puts header and footer views around another adapter's items.
    /// </summary>
    public class HeaderViewListAdapter : Java.Lang.Object, IListAdapter
    {
        readonly List<View> _headers;
        readonly List<View> _footers;
        readonly IListAdapter _adapter;

        public HeaderViewListAdapter(IList<View> headers, IList<View> footers, IListAdapter adapter)
        {
            // The header and footer lists are copied, so views added to the caller's lists later
            // do not appear; Android's HeaderViewListAdapter keeps the list it is given.
            _headers = headers == null ? new List<View>() : headers.ToList();
            _footers = footers == null ? new List<View>() : footers.ToList();
            _adapter = adapter;
        }

        public IListAdapter WrappedAdapter { get { return _adapter; } }
        public int Count { get { return _headers.Count + (_adapter == null ? 0 : _adapter.Count) + _footers.Count; } }

        int Inner(int position)
        {
            return position - _headers.Count;
        }

        bool IsInner(int position)
        {
            return _adapter != null && Inner(position) >= 0 && Inner(position) < _adapter.Count;
        }

        public long GetItemId(int position) { return IsInner(position) ? _adapter.GetItemId(Inner(position)) : -1; }
        public int GetItemViewType(int position) { return IsInner(position) ? _adapter.GetItemViewType(Inner(position)) : -2; }

        public View GetView(int position, View convertView, ViewGroup parent)
        {
            if (position < _headers.Count)
            {
                return _headers[position];
            }
            if (IsInner(position))
            {
                return _adapter.GetView(Inner(position), convertView, parent);
            }
            return _footers[position - _headers.Count - (_adapter == null ? 0 : _adapter.Count)];
        }

        public void RegisterDataSetObserver(DataSetObserver observer)
        {
            if (_adapter != null)
            {
                _adapter.RegisterDataSetObserver(observer);
            }
        }

        public void UnregisterDataSetObserver(DataSetObserver observer)
        {
            if (_adapter != null)
            {
                _adapter.UnregisterDataSetObserver(observer);
            }
        }
    }

    /// <summary>
    /// A view whose children come from an adapter.
    /// </summary>
    public abstract class AdapterView : ViewGroup
    {
        public interface IOnItemClickListener : Android.Runtime.IJavaObject
        {
            void OnItemClick(AdapterView parent, View view, int position, long id);
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; private set; }
            public View View { get; private set; }
            public int Position { get; private set; }
            public long Id { get; private set; }
        }

        sealed class Observer : DataSetObserver
        {
            readonly AdapterView _view;

            public Observer(AdapterView view)
            {
                _view = view;
            }

            public override void OnChanged()
            {
                _view.ScheduleLayoutChildren();
            }

            public override void OnInvalidated()
            {
                _view.ScheduleLayoutChildren();
            }
        }

        readonly Observer _observer;
        readonly Dictionary<int, View> _positions = new Dictionary<int, View>();
        readonly Dictionary<View, int> _viewTypes = new Dictionary<View, int>();
        IOnItemClickListener _itemClickListener;
        bool _layoutScheduled;
        int _firstVisiblePosition;

        protected AdapterView(Context context) : base(context)
        {
            _observer = new Observer(this);
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _observer = new Observer(this);
        }

        protected AdapterView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            _observer = new Observer(this);
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        internal abstract IAdapter RawAdapter { get; }

        protected void OnAdapterChanged(IAdapter oldAdapter, IAdapter newAdapter)
        {
            if (oldAdapter != null)
            {
                oldAdapter.UnregisterDataSetObserver(_observer);
            }
            if (newAdapter != null)
            {
                newAdapter.RegisterDataSetObserver(_observer);
            }
            _firstVisiblePosition = 0;
            RemoveAllViews();
            _positions.Clear();
            ScheduleLayoutChildren();
        }

        public int Count
        {
            get { return RawAdapter == null ? 0 : RawAdapter.Count; }
        }

        int _visibleCount = 1;

        /// <summary>
        /// How many positions the last layout put on screen.
        /// </summary>
        internal int VisibleCount
        {
            get { return _visibleCount; }
        }

        public int FirstVisiblePosition
        {
            get { return _firstVisiblePosition; }
        }

        public int LastVisiblePosition
        {
            get { return Math.Min(Count, _firstVisiblePosition + VisibleCount) - 1; }
        }

        public IOnItemClickListener OnItemClickListener
        {
            get { return _itemClickListener; }
            set { _itemClickListener = value; }
        }

        public long GetItemIdAtPosition(int position)
        {
            // With no adapter this gives -1, whereas Android's AdapterView gives INVALID_ROW_ID
            // (Long.MIN_VALUE), as it also does for a negative position, which is passed on to the
            // adapter here.
            return RawAdapter == null ? -1 : RawAdapter.GetItemId(position);
        }

        /// <summary>
        /// Taps the item at a position: the view is made if it is not on screen yet.
        /// </summary>
        public virtual bool PerformItemClick(View view, int position, long id)
        {
            var handled = false;
            if (_itemClickListener != null)
            {
                // No click sound or accessibility event comes with the call here, as Android's
                // AdapterView sends when a listener handles the click.
                _itemClickListener.OnItemClick(this, view, position, id);
                handled = true;
            }
            if (ItemClick != null)
            {
                ItemClick(this, new ItemClickEventArgs(this, view, position, id));
                handled = true;
            }
            return handled;
        }

        public View ViewAtPosition(int position)
        {
            View view;
            return _positions.TryGetValue(position, out view) ? view : null;
        }

        internal void SetFirstVisiblePosition(int position)
        {
            _firstVisiblePosition = Math.Max(0, Math.Min(position, Math.Max(0, Count - 1)));
            LayoutChildren();
        }

        internal void ScheduleLayoutChildren()
        {
            if (!_layoutScheduled && Android.OS.Looper.MainLooper != null)
            {
                _layoutScheduled = true;
                Android.OS.Looper.MainLooper.Post(() =>
                {
                    _layoutScheduled = false;
                    LayoutChildren();
                });
            }
        }

        /// <summary>
        /// Makes the views of the visible positions from the adapter, handing it old views of the
        /// same view type to reuse, as Android's recycler does.
        /// </summary>
        protected virtual void LayoutChildren()
        {
            var adapter = RawAdapter;
            var old = new Dictionary<int, View>(_positions);
            var scrap = old.Values.Where(v => _viewTypes.ContainsKey(v) && _viewTypes[v] >= 0).ToList();
            var types = new Dictionary<View, int>(_viewTypes);
            _positions.Clear();
            _viewTypes.Clear();
            RemoveAllViews();
            if (adapter == null)
            {
                return;
            }
            var count = adapter.Count;
            _firstVisiblePosition = Math.Max(0, Math.Min(_firstVisiblePosition, Math.Max(0, count - 1)));
            var height = Height > 0 ? Height : Android.Device.Device.ScreenHeight;
            var width = Width > 0 ? Width : Android.Device.Device.ScreenWidth;
            var filled = 0;
            var row = 0;
            _visibleCount = 0;
            for (var position = _firstVisiblePosition; position < count && filled < height; position++)
            {
                var type = adapter.GetItemViewType(position);
                View convert;
                if (!old.TryGetValue(position, out convert) || !scrap.Contains(convert) || types[convert] != type)
                {
                    convert = type < 0 ? null : scrap.FirstOrDefault(v => types[v] == type);
                }
                scrap.Remove(convert);
                var view = adapter.GetView(position, convert, this);
                if (view == null)
                {
                    continue;
                }
                if (view.Parent != null)
                {
                    ((ViewGroup)view.Parent).RemoveView(view);
                }
                _positions[position] = view;
                _viewTypes[view] = type;
                AddView(view);
                var lp = view.LayoutParameters ?? GenerateDefaultLayoutParams();
                view.Measure(MeasureSpec.MakeMeasureSpec(width / Columns, MeasureSpecMode.Exactly), lp.Height >= 0 ? MeasureSpec.MakeMeasureSpec(lp.Height, MeasureSpecMode.Exactly) : MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
                row = Math.Max(row, Math.Max(1, view.MeasuredHeight));
                if (++_visibleCount % Columns == 0)
                {
                    filled += row;
                    row = 0;
                }
            }
            OnChildrenLaidOut();
        }

        internal virtual int Columns
        {
            get { return 1; }
        }

        /// <summary>
        /// Rows of children, each as wide as a column and as high as it asks.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var width = MeasureSpec.GetSize(widthMeasureSpec);
            var height = 0;
            var column = 0;
            var row = 0;
            foreach (var child in Children)
            {
                var lp = child.LayoutParameters ?? GenerateDefaultLayoutParams();
                child.Measure(MeasureSpec.MakeMeasureSpec(width / Columns, MeasureSpecMode.Exactly), lp.Height >= 0 ? MeasureSpec.MakeMeasureSpec(lp.Height, MeasureSpecMode.Exactly) : MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
                row = Math.Max(row, child.MeasuredHeight);
                if (++column == Columns)
                {
                    height += row;
                    column = 0;
                    row = 0;
                }
            }
            SetMeasuredDimension(ResolveSize(width, widthMeasureSpec), ResolveSize(height + row, heightMeasureSpec));
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            var top = 0;
            var column = 0;
            var row = 0;
            foreach (var child in Children)
            {
                var left = column * (r - l) / Columns;
                child.Layout(left, top, left + child.MeasuredWidth, top + child.MeasuredHeight);
                row = Math.Max(row, child.MeasuredHeight);
                if (++column == Columns)
                {
                    top += row;
                    column = 0;
                    row = 0;
                }
            }
        }

        internal virtual void OnChildrenLaidOut()
        {
        }

        internal override string DescribeState()
        {
            return (base.DescribeState() + " items " + Count + " first " + _firstVisiblePosition).Trim();
        }

        internal IEnumerable<KeyValuePair<int, View>> VisibleViews
        {
            get { return _positions.OrderBy(pair => pair.Key).ToList(); }
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        T _adapter;

        protected AdapterView(Context context) : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public virtual T Adapter
        {
            get { return _adapter; }
            set
            {
                var old = _adapter;
                _adapter = value;
                OnAdapterChanged(old, value);
            }
        }

        internal override IAdapter RawAdapter
        {
            get { return _adapter; }
        }
    }

    public enum ScrollState
    {
        Idle = 0,
        TouchScroll = 1
    }

    /// <summary>
    /// A scrolling list: scrolling moves the first visible position and tells the listeners.
    /// </summary>
    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }
        }

        public interface IOnScrollListener : Android.Runtime.IJavaObject
        {
            void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount);
            void OnScrollStateChanged(AbsListView view, ScrollState scrollState);
        }

        public class ScrollEventArgs : EventArgs
        {
            public ScrollEventArgs(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            {
                View = view;
                FirstVisibleItem = firstVisibleItem;
                VisibleItemCount = visibleItemCount;
                TotalItemCount = totalItemCount;
            }

            public AbsListView View { get; private set; }
            public int FirstVisibleItem { get; private set; }
            public int VisibleItemCount { get; private set; }
            public int TotalItemCount { get; private set; }
        }

        public class ScrollStateChangedEventArgs : EventArgs
        {
            public ScrollStateChangedEventArgs(AbsListView view, ScrollState scrollState)
            {
                View = view;
                ScrollState = scrollState;
            }

            public AbsListView View { get; private set; }
            public ScrollState ScrollState { get; private set; }
        }


        protected AbsListView(Context context) : base(context)
        {
        }

        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        protected AbsListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public event EventHandler<ScrollEventArgs> Scroll;
        public event EventHandler<ScrollStateChangedEventArgs> ScrollStateChanged;

        /// <summary>
        /// Scrolls so that a position is first on screen, as a fling ends.
        /// </summary>
        public void ScrollToPosition(int position)
        {
            RaiseScrollState(ScrollState.TouchScroll);
            SetFirstVisiblePosition(position);
            RaiseScrollState(ScrollState.Idle);
        }

        public void SmoothScrollToPositionFromTop(int position, int offset, int duration)
        {
            // The offset and duration are ignored and the list jumps at once so the position is
            // first; Android animates over the duration and leaves the item offset pixels below
            // the top.
            ScrollToPosition(position);
        }

        void RaiseScrollState(ScrollState state)
        {
            if (ScrollStateChanged != null)
            {
                ScrollStateChanged(this, new ScrollStateChangedEventArgs(this, state));
            }
        }

        internal override void OnChildrenLaidOut()
        {
            var visible = Math.Max(0, LastVisiblePosition - FirstVisiblePosition + 1);
            if (Scroll != null)
            {
                Scroll(this, new ScrollEventArgs(this, FirstVisiblePosition, visible, Count));
            }
        }
    }

    public class ListView : AbsListView
    {
        readonly List<View> _headers = new List<View>();
        readonly List<View> _footers = new List<View>();

        public ListView(Context context) : base(context)
        {
        }

        public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public void AddHeaderView(View v)
        {
            // The view is only recorded: an adapter already set is not wrapped again, so the
            // header does not show until Adapter is set again, whereas Android wraps the current
            // adapter and refreshes the list.
            _headers.Add(v);
        }

        public void AddFooterView(View v)
        {
            _footers.Add(v);
        }

        /// <summary>
        /// With headers or footers the list wraps its adapter in a HeaderViewListAdapter.
        /// </summary>
        public override IListAdapter Adapter
        {
            get { return base.Adapter; }
            set { base.Adapter = value != null && (_headers.Count > 0 || _footers.Count > 0) && !(value is HeaderViewListAdapter) ? new HeaderViewListAdapter(_headers, _footers, value) : value; }
        }
    }

    public class GridView : AbsListView
    {
        public GridView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// The default here is three columns, while Android's GridView defaults to one.
        /// </summary>
        public int NumColumns { get; set; } = 3;

        internal override int Columns
        {
            // Android's AUTO_FIT (-1) and zero both give one column here, whereas Android fits as
            // many columns as its column width and spacing allow for AUTO_FIT.
            get { return Math.Max(1, NumColumns); }
        }
    }
}

namespace Android.Database
{
    public abstract class DataSetObserver : Java.Lang.Object
    {
        public virtual void OnChanged()
        {
        }

        public virtual void OnInvalidated()
        {
        }
    }
}
