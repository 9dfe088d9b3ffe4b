// Stand-in for the Android Support v7 AppCompat library (activity, action bar, toolbar) and the
// Support v4 ViewPager with its adapters: a pager keeps OffscreenPageLimit pages each side of the
// current one, makes them from its adapter and destroys the rest.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;

namespace Android.Support.V7.App
{
    /// <summary>
    /// An activity with a support action bar.
    /// </summary>
    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        ActionBar _actionBar;

        public AppCompatActivity()
        {
        }

        public ActionBar SupportActionBar
        {
            get { return _actionBar; }
        }

        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            _actionBar = new ActionBar(this, toolbar);
            if (toolbar.Title == null)
            {
                toolbar.Title = base.Title;
            }
        }

        public override string Title
        {
            get { return _actionBar != null && _actionBar.Toolbar != null ? _actionBar.Toolbar.Title : base.Title; }
            set
            {
                base.Title = value;
                if (_actionBar != null)
                {
                    _actionBar.Toolbar.Title = value;
                }
            }
        }

        public override void SupportInvalidateOptionsMenu()
        {
            InvalidateOptionsMenu();
        }
    }

    /// <summary>
    /// The action bar that a toolbar stands for.
    /// </summary>
    public class ActionBar : Java.Lang.Object
    {
        readonly Context _context;
        readonly Android.Support.V7.Widget.Toolbar _toolbar;

        internal ActionBar(Context context, Android.Support.V7.Widget.Toolbar toolbar)
        {
            _context = context;
            _toolbar = toolbar;
            ShowsTitle = true;
        }

        internal Android.Support.V7.Widget.Toolbar Toolbar
        {
            get { return _toolbar; }
        }

        public bool ShowsHomeAsUp { get; private set; }
        public bool ShowsTitle { get; private set; }

        public void SetTitle(int resId)
        {
            _toolbar.SetTitle(resId);
        }

        /// <summary>
        /// Does nothing: the flag is neither kept nor shown, unlike AppCompat, where it makes the
        /// home button clickable.
        /// </summary>
        public void SetHomeButtonEnabled(bool enabled)
        {
        }

        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
            ShowsHomeAsUp = showHomeAsUp;
        }

        public void SetDisplayShowTitleEnabled(bool showTitle)
        {
            ShowsTitle = showTitle;
        }
    }
}

namespace Android.Support.V7.Widget
{
    /// <summary>
    /// A toolbar: its title.
    /// </summary>
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public string Title { get; set; }

        public void SetTitle(int resId)
        {
            // A resource id of 0 gives a null title here, whereas Android's Toolbar looks the id
            // up and throws Resources.NotFoundException.
            Title = resId == 0 ? null : Resources.GetString(resId);
        }

        internal override string DescribeState()
        {
            return (base.DescribeState() + " \"" + Title + "\"").Trim();
        }
    }
}

namespace Android.Support.V4.View
{
    using View = Android.Views.View;

    /// <summary>
    /// Makes a pager's pages.
    /// </summary>
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public const int PositionUnchanged = -1;
        public const int PositionNone = -2;

        public abstract int Count { get; }
        public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);

        public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position)
        {
            return InstantiateItem((View)container, position);
        }

        public virtual Java.Lang.Object InstantiateItem(View container, int position)
        {
            throw new Java.Lang.UnsupportedOperationException("Required method instantiateItem was not overridden");
        }

        public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            DestroyItem((View)container, position, @object);
        }

        public virtual void DestroyItem(View container, int position, Java.Lang.Object @object)
        {
            throw new Java.Lang.UnsupportedOperationException("Required method destroyItem was not overridden");
        }

        public virtual void StartUpdate(ViewGroup container)
        {
            StartUpdate((View)container);
        }

        public virtual void StartUpdate(View container)
        {
        }

        public virtual void FinishUpdate(ViewGroup container)
        {
            FinishUpdate((View)container);
        }

        public virtual void FinishUpdate(View container)
        {
        }

        public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object)
        {
            SetPrimaryItem((View)container, position, @object);
        }

        public virtual void SetPrimaryItem(View container, int position, Java.Lang.Object @object)
        {
        }

        public virtual int GetItemPosition(Java.Lang.Object @object)
        {
            return PositionUnchanged;
        }

        public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position)
        {
            return null;
        }

        public virtual float GetPageWidth(int position)
        {
            return 1f;
        }
    }

    /// <summary>
    /// Pages through its adapter's pages; the device shows the current one.
    /// </summary>
    public class ViewPager : ViewGroup
    {
        public interface IOnPageChangeListener : Android.Runtime.IJavaObject
        {
            void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels);
            void OnPageSelected(int position);
            void OnPageScrollStateChanged(int state);
        }

        public class SimpleOnPageChangeListener : Java.Lang.Object, IOnPageChangeListener
        {
            public virtual void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
            {
            }

            public virtual void OnPageSelected(int position)
            {
            }

            public virtual void OnPageScrollStateChanged(int state)
            {
            }
        }

        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position)
            {
                Position = position;
            }

            public int Position { get; private set; }
        }

        public class PageScrolledEventArgs : EventArgs
        {
            public PageScrolledEventArgs(int position, float positionOffset, int positionOffsetPixels)
            {
                Position = position;
                PositionOffset = positionOffset;
                PositionOffsetPixels = positionOffsetPixels;
            }

            public int Position { get; private set; }
            public float PositionOffset { get; private set; }
            public int PositionOffsetPixels { get; private set; }
        }

        public class PageScrollStateChangedEventArgs : EventArgs
        {
            public PageScrollStateChangedEventArgs(int state)
            {
                State = state;
            }

            public int State { get; private set; }
        }

        public const int ScrollStateIdle = 0;

        readonly Dictionary<int, Java.Lang.Object> _items = new Dictionary<int, Java.Lang.Object>();
        readonly List<IOnPageChangeListener> _listeners = new List<IOnPageChangeListener>();
        PagerAdapter _adapter;
        int _currentItem;
        int _offscreenPageLimit = 1;
        bool _populateScheduled;

        public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public event EventHandler<PageSelectedEventArgs> PageSelected;
        public event EventHandler<PageScrolledEventArgs> PageScrolled;
        public event EventHandler<PageScrollStateChangedEventArgs> PageScrollStateChanged;

        /// <summary>
        /// Only stored; pages are not spaced by it, unlike the support ViewPager, which puts this
        /// many pixels between pages.
        /// </summary>
        public int PageMargin { get; set; }

        public PagerAdapter Adapter
        {
            get { return _adapter; }
            set
            {
                if (_adapter != null)
                {
                    _adapter.StartUpdate(this);
                    foreach (var item in _items.ToList())
                    {
                        _adapter.DestroyItem(this, item.Key, item.Value);
                    }
                    _adapter.FinishUpdate(this);
                    _items.Clear();
                }
                _adapter = value;
                _currentItem = 0;
                if (_adapter != null)
                {
                    SchedulePopulate();
                }
            }
        }

        public int OffscreenPageLimit
        {
            get { return _offscreenPageLimit; }
            set
            {
                _offscreenPageLimit = Math.Max(1, value);
                SchedulePopulate();
            }
        }

        public int CurrentItem
        {
            get { return _currentItem; }
            set { SetCurrentItem(value, false); }
        }

        /// <summary>
        /// smoothScroll is ignored: the page changes at once and each listener gets one
        /// OnPageScrolled at offset 0, then OnPageSelected, then idle, unlike the support
        /// ViewPager, which animates a smooth scroll and reports settling states and many offsets
        /// along the way.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (_adapter == null || _adapter.Count == 0)
            {
                return;
            }
            item = Math.Max(0, Math.Min(item, _adapter.Count - 1));
            var changed = item != _currentItem;
            _currentItem = item;
            Populate();
            if (changed)
            {
                foreach (var listener in _listeners.ToList())
                {
                    listener.OnPageScrolled(item, 0, 0);
                    listener.OnPageSelected(item);
                    listener.OnPageScrollStateChanged(ScrollStateIdle);
                }
                if (PageScrolled != null)
                {
                    PageScrolled(this, new PageScrolledEventArgs(item, 0, 0));
                }
                if (PageSelected != null)
                {
                    PageSelected(this, new PageSelectedEventArgs(item));
                }
                if (PageScrollStateChanged != null)
                {
                    PageScrollStateChanged(this, new PageScrollStateChangedEventArgs(ScrollStateIdle));
                }
            }
        }

        public void SetOnPageChangeListener(IOnPageChangeListener listener)
        {
            _listeners.Clear();
            if (listener != null)
            {
                _listeners.Add(listener);
            }
        }

        void SchedulePopulate()
        {
            if (!_populateScheduled && Looper.MainLooper != null)
            {
                _populateScheduled = true;
                // Pages are made on a later turn of the main loop, and only once a main looper is
                // prepared, whereas the support ViewPager populates during measure and layout.
                Looper.MainLooper.Post(() =>
                {
                    _populateScheduled = false;
                    Populate();
                });
            }
        }

        /// <summary>
        /// Makes the pages within the offscreen limit of the current one and destroys the others.
        /// </summary>
        internal void Populate()
        {
            if (_adapter == null)
            {
                return;
            }
            var count = _adapter.Count;
            _currentItem = Math.Max(0, Math.Min(_currentItem, Math.Max(0, count - 1)));
            var first = Math.Max(0, _currentItem - _offscreenPageLimit);
            var last = Math.Min(count - 1, _currentItem + _offscreenPageLimit);
            _adapter.StartUpdate(this);
            foreach (var item in _items.ToList())
            {
                if (item.Key < first || item.Key > last)
                {
                    _adapter.DestroyItem(this, item.Key, item.Value);
                    _items.Remove(item.Key);
                }
            }
            for (var position = first; position <= last; position++)
            {
                if (!_items.ContainsKey(position))
                {
                    _items[position] = _adapter.InstantiateItem(this, position);
                }
            }
            if (_items.ContainsKey(_currentItem))
            {
                _adapter.SetPrimaryItem(this, _currentItem, _items[_currentItem]);
            }
            _adapter.FinishUpdate(this);
            RequestLayout();
        }

        /// <summary>
        /// The view of the current page, which the device shows.
        /// </summary>
        public View CurrentPageView
        {
            get
            {
                Java.Lang.Object key;
                if (_adapter == null || !_items.TryGetValue(_currentItem, out key))
                {
                    return null;
                }
                return Children.FirstOrDefault(child => _adapter.IsViewFromObject(child, key));
            }
        }

        internal override string DescribeState()
        {
            return (base.DescribeState() + " page " + (_currentItem + 1) + "/" + (_adapter == null ? 0 : _adapter.Count)).Trim();
        }
    }
}

namespace Android.Support.V4.App
{
    using View = Android.Views.View;

    /// <summary>
    /// Pages that are fragments, removed (their state kept) when the pager destroys them. As in the
    /// support library the app was written against, the View overloads do the work.
    /// </summary>
    public abstract class FragmentStatePagerAdapter : Android.Support.V4.View.PagerAdapter
    {
        readonly FragmentManager _manager;
        readonly List<Fragment> _fragments = new List<Fragment>();
        FragmentTransaction _transaction;
        Fragment _primary;

        protected FragmentStatePagerAdapter(FragmentManager fm)
        {
            _manager = fm;
        }

        public abstract Fragment GetItem(int position);

        public override Java.Lang.Object InstantiateItem(View container, int position)
        {
            if (_fragments.Count > position && _fragments[position] != null)
            {
                return _fragments[position];
            }
            if (_transaction == null)
            {
                _transaction = _manager.BeginTransaction();
            }
            var fragment = GetItem(position);
            while (_fragments.Count <= position)
            {
                _fragments.Add(null);
            }
            fragment.SetMenuVisibility(false);
            fragment.UserVisibleHint = false;
            _fragments[position] = fragment;
            _transaction.Add(container.Id, fragment);
            return fragment;
        }

        /// <summary>
        /// The fragment's instance state is not saved, so a later InstantiateItem gets a fresh
        /// fragment from GetItem with nothing restored, unlike the support library's adapter, which
        /// saves that state here and gives it back through SetInitialSavedState.
        /// </summary>
        public override void DestroyItem(View container, int position, Java.Lang.Object @object)
        {
            if (_transaction == null)
            {
                _transaction = _manager.BeginTransaction();
            }
            if (_fragments.Count > position)
            {
                _fragments[position] = null;
            }
            _transaction.Remove((Fragment)@object);
        }

        public override void SetPrimaryItem(View container, int position, Java.Lang.Object @object)
        {
            var fragment = (Fragment)@object;
            if (fragment != _primary)
            {
                if (_primary != null)
                {
                    _primary.SetMenuVisibility(false);
                    _primary.UserVisibleHint = false;
                }
                if (fragment != null)
                {
                    fragment.SetMenuVisibility(true);
                    fragment.UserVisibleHint = true;
                }
                _primary = fragment;
            }
        }

        public override void FinishUpdate(View container)
        {
            if (_transaction != null)
            {
                _transaction.CommitNowAllowingStateLoss();
                _transaction = null;
            }
        }

        public override bool IsViewFromObject(View view, Java.Lang.Object @object)
        {
            return ((Fragment)@object).View == view;
        }
    }
}

namespace Java.Lang
{
    public class UnsupportedOperationException : RuntimeException
    {
        public UnsupportedOperationException(string message) : base(message)
        {
        }
    }
}
