/*
 * Shows word slices as a vertical list that settles one item at a time into a slot just below a
 * header spacer. On the first attach a header and a footer are added, and after the first layout
 * they are sized so both the first and the last item can reach the slot. Touch handling tracks
 * each gesture's distance and speed and, on release, snaps to an item; ScrollToItem does each snap
 * and reports the content index and slice to the position listener. List positions run one ahead
 * of content indexes because of the header.
 */
using System;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Dravevik.Models.Creation;
using Dravevik.Widgets;

namespace Dravevik.Widgets
{
    [Preserve(AllMembers = true)]
    public class WordListView : ListView, AdapterView.IOnItemClickListener
    {
        /// <summary>
        /// Velocity is in pixels per second, the unit set by ComputeCurrentVelocity(1000); the
        /// duration is in milliseconds and the minimum movement is in pixels.
        /// </summary>
        const float ScrollEscapeVelocity    = 1000f;
        const int ScrollDuration            = 250;
        const int ScrollMinimumMovement     = 50;

        LinearLayout _header;
        LinearLayout _footer;

        /// <summary>
        /// A negative value means the item height is not known yet; LayoutChildren measures it and
        /// resizes the header and footer.
        /// </summary>
        int _childHeight = -1;

        VelocityTracker _velocityTracker;
        int             _currentPosition;
        float           _startY;

        IOnPositionListener     _positionListener;
        Views.WordClipsPagerAdapter _adapter;

        /// <summary>
        /// Constructor for creating from Java.
        /// </summary>
        /// <param name="context"></param>
        public WordListView(Context context) : base(context)
        {            
        }

        /// <summary>
        /// Constructor for creating from XML.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        public WordListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {            
        }

        /// <summary>
        /// Constructor for creating from XML.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        /// <param name="defStyle"></param>
        public WordListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {            
        }

        /// <summary>
        /// The content index; _currentPosition keeps its list position, one more for the header.
        /// </summary>
        public int CurrentPosition
        {
            get { return _currentPosition - 1; }
            set
            {
                _currentPosition = value + 1;
                // Before the first measured layout, only the position is stored, and
                // LayoutChildren scrolls to it once sizes are known. For example, setting 3 stores
                // list position 4.
                if (_childHeight > 0)
                {
                    ScrollToItem(_currentPosition, ScrollDuration);
                }
            }
        }

        public void SetOnPositionListener(IOnPositionListener listener)
        {
            _positionListener = listener;
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();

            HorizontalScrollBarEnabled  = false;
            VerticalScrollBarEnabled    = false;
            OnItemClickListener         = this;

            // Headers and footers are added once, with the adapter removed and then restored, so
            // the list wraps it in a HeaderViewListAdapter. Attached again, the list is only
            // sized anew.
            if (_header != null)
            {
                // The height is reset so the next layout measures an item and resizes the spacers
                // again.
                _childHeight            = -1;
                return;
            }

            var adapter                 = Adapter;
            Adapter                     = null;
            _childHeight                = -1;

            _header                     = new LinearLayout(Context);
            _header.Tag                 = "header";
            _header.LayoutParameters    = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            AddHeaderView(_header);

            _footer                     = new LinearLayout(Context);
            _footer.Tag                 = "footer";
            // The footer starts with no height, and LayoutChildren gives it its real height.
            _footer.LayoutParameters    = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0);
            AddFooterView(_footer);

            Adapter                     = adapter;
        }

        protected override void LayoutChildren()
        {
            base.LayoutChildren();

            if (_childHeight < 0)
            {
                View childView = null;
                for (int i = 0; i < ChildCount; ++i)
                {
                    var child = GetChildAt(i);
                    if (child != _header && child != _footer)
                    {
                        childView = child;
                        break;
                    }
                }

                if (childView != null)
                {
                    // The header is fixed at the minimum item height and the footer takes what is
                    // left below one item, so the last item can still scroll into the slot. For
                    // example, a list of 1200 with an item of 300 and a header of 200 gives a
                    // footer of 700.
                    _header.LayoutParameters.Height = Resources.GetDimensionPixelSize(Resource.Dimension.min_item_height);
                    _header.Invalidate();
                    _footer.LayoutParameters.Height = Height - childView.Height - _header.LayoutParameters.Height;
                    _footer.Invalidate();

                    // The item height is read from the second visible child, which is the first
                    // content item when the header is in view.
                    _childHeight = GetChildAt(1).Height;
                   
                    // Now that the spacers have their sizes, the list jumps without animation to
                    // the stored position.
                    ScrollToItem(_currentPosition, 0);
                }
            }
        }

        public void ScrollToItem(int position, int duration = ScrollDuration)
        {
            _currentPosition = position;

            if (_header != null)
            {
                // The item is scrolled to the header's height from the top, which is the slot;
                // before the header exists, only the position is stored.
                SmoothScrollToPositionFromTop(position, _header.LayoutParameters.Height, duration);

                // Calculate and refire position listener
                if (_positionListener != null)
                {
                    if (_adapter == null)
                    {
                        // The list wraps its adapter in a HeaderViewListAdapter once headers are
                        // added, so the word adapter is unwrapped and cached.
                        _adapter = (Views.WordClipsPagerAdapter)((HeaderViewListAdapter)Adapter).WrappedAdapter;
                    }

                    // The index is the list position minus one, clamped to the content range: the
                    // header (0) maps to 0 and the footer (ContentCount + 1) maps to ContentCount
                    // - 1.
                    int newIndex = Math.Min(_adapter.ContentCount - 1, Math.Max(0, position - 1));
                    _positionListener.OnCurrentPositionChanged(newIndex, _adapter[newIndex]);
                }
            }
        }

        public override bool DispatchTouchEvent(MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down)
            {
                // A tracker left by a tap's Up or a cancelled gesture is dropped, so each gesture
                // starts from its own Down.
                if (_velocityTracker != null)
                {
                    _velocityTracker.Recycle();
                    _velocityTracker = null;
                }

                if (_velocityTracker == null)
                {
                    _velocityTracker    = VelocityTracker.Obtain();
                    _startY             = e.GetY();
                    // Records where the gesture starts and passes the Down on.
                    return base.DispatchTouchEvent(e);
                }
            }
            else if (e.Action == MotionEventActions.Up)
            {
                if (_velocityTracker != null)
                {
                    // A release farther than half an item from the start snaps by direction and
                    // speed, and a shorter release returns to the item in the slot.
                    if (Math.Abs(e.GetY() - _startY) > (_childHeight / 2))
                    {
                        _velocityTracker.ComputeCurrentVelocity(1000);
                        var velocity = _velocityTracker.YVelocity;

                        // The finger moved down, toward earlier items. A fast fling keeps the
                        // first visible item; otherwise that item is kept when its bottom is at or
                        // below the middle of the list. For example, in a list 1200 high, a bottom
                        // at 700 is at or below 600, so the item is kept.
                        if (e.GetY() > _startY)
                        {
                            if (velocity > ScrollEscapeVelocity)
                            {
                                ScrollToItem(FirstVisiblePosition, ScrollDuration);
                            }
                            else
                            {
                                var child = GetChildAt(0);
                                if (child != null)
                                {
                                    if (child.Bottom >= (Height / 2))
                                    {
                                        ScrollToItem(FirstVisiblePosition, ScrollDuration);
                                    }
                                    else
                                    {
                                        ScrollToItem(FirstVisiblePosition + 1, ScrollDuration);
                                    }
                                }
                            }
                        }
                        else 
                        {
                            // The finger moved up, and a fast fling, or the second child's top
                            // above the middle, moves on to the next item.
                            if (velocity < -ScrollEscapeVelocity)
                            {
                                ScrollToItem(FirstVisiblePosition + 1, ScrollDuration);
                            }
                            else
                            {
                                var child = GetChildAt(1);
                                if (child != null)
                                {
                                    if (child.Top < (Height / 2))
                                    {
                                        ScrollToItem(FirstVisiblePosition + 1, ScrollDuration);
                                    }
                                    else
                                    {
                                        ScrollToItem(FirstVisiblePosition, ScrollDuration);
                                    }
                                }
                            }
                        }
                    }
                    else if (_currentPosition != (FirstVisiblePosition + 1))
                    {
                        // With the header taking the top, the item in the slot is
                        // FirstVisiblePosition + 1, so a short release returns there if a
                        // different item was current.
                        ScrollToItem(FirstVisiblePosition + 1, ScrollDuration);
                    }

                    _velocityTracker.Recycle();
                    _velocityTracker = null;
                }
                else
                {
                    // An Up that arrives with no tracker still snaps to the item in the slot.
                    ScrollToItem(FirstVisiblePosition + 1, ScrollDuration);
                }

                // A longer move passes the Up on here, and a shorter one falls through to the code
                // below, which hands it on as well.
                if (Math.Abs(e.GetY() - _startY) > ScrollMinimumMovement)
                {
                    return base.DispatchTouchEvent(e);
                }
            }

            // Any event that arrives without a tracker gets a new one, including an Up after a
            // short move whose tracker was just recycled, and the next Down drops it.
            if (_velocityTracker == null)
            {
                _velocityTracker = VelocityTracker.Obtain();
                _startY = e.GetY();
            }

            // Moves and other events feed the tracker whose velocity is read on release.
            _velocityTracker.AddMovement(e);
            return base.DispatchTouchEvent(e);
        }

        public void OnItemClick(AdapterView parent, View view, int position, long id)
        {
            // This compares a list position with _currentPosition. Content items sit at list
            // positions 1 to ContentCount, past the header.
            if (_adapter == null)
            {
                _adapter = (Views.WordClipsPagerAdapter)((HeaderViewListAdapter)Adapter).WrappedAdapter;
            }

            // Tapping the item already in the slot is handed to the adapter, and any other
            // position up to ContentCount, which leaves out the footer, is scrolled into the slot.
            if (position == _currentPosition)
            {
                _adapter.SelectedItemClicked(view);
            }
            else if (position <= _adapter.ContentCount)
            {
                ScrollToItem(position);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Once it has been cached, the unwrapped adapter is disposed along with the list.
                if (_adapter != null)
                {
                    _adapter.Dispose();
                }
                if (_velocityTracker != null)
                {
                    _velocityTracker.Dispose();
                }
                _header.Dispose();
                _footer.Dispose();
                _positionListener = null;
            }
        }

        public interface IOnPositionListener
        {
            /// <summary>
            /// Receives the content index and the slice at that index each time ScrollToItem runs
            /// with the header in place.
            /// </summary>
            void OnCurrentPositionChanged(int position, SliceModel slice);
        }
    }
}
