/*
 * Draws a horizontally scrolling strip of tab icons for an EditorDrawer and keeps it in step with
 * a ViewPager. Tab i stands for page i - 1: tab 0 has no page, and the other tabs select their
 * page. The ViewPager setter installs a listener whose callbacks first run OnViewPagerPageChanged,
 * which tells page fragments when they appear or disappear, refreshes the icons and redraws the
 * indicator, and then run Scroll, which keeps the selected tab in view. Tabs are built on attach,
 * so the ViewPager must be set first, and the parent must be an EditorDrawer, whose open state
 * decides what is highlighted and drawn.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Dravevik.Fragments.Creation.Customise;
using Dravevik.Views;

namespace Dravevik.Widgets
{
    [Preserve(AllMembers = true)]
    public class EditorToolbar : HorizontalScrollView
    {
        /// <summary>
        /// The title offset and the indicator thickness are multiplied by the display density
        /// before use, while the border thickness is drawn as that many pixels.
        /// </summary>
        const int TitleOffsetDIPS       = 24;
        const int BorderThicknessDIPS   = 2;
        const int IndicatorThicknessDIPS= 4;

        ViewPager           _viewPager;
        EditorDrawer        _drawer;
        LinearLayout        _layout;
        /// <summary>
        /// This is the page index, not the tab index, of the current selection; _selectedOffset is
        /// how far the pager has moved toward the next page, from 0 to 1.
        /// </summary>
        int                 _selectedPosition;
        float               _selectedOffset;
        int                 _titleOffset;
        Paint               _borderPaint;
        Paint               _indicatorPaint;
        
        /// <summary>
        /// Constructor for create from Java.
        /// </summary>
        /// <param name="context"></param>
        public EditorToolbar(Context context) : base(context)
        {
        }

        /// <summary>
        /// Constructor for creating from XML.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        public EditorToolbar(Context context, IAttributeSet attrs) : base(context, attrs, 0)
        {
        }

        /// <summary>
        /// Constructor for creating from XML.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        /// <param name="defStyle"></param>
        public EditorToolbar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public int      SelectedPosition    { get { return _selectedPosition; } }

        public ViewPager ViewPager
        {
            get { return _viewPager; }
            set
            {
                _viewPager = value;
                if (_viewPager != null)
                {
                    // Setting this listener replaces any page-change listener set on the pager
                    // before.
                    _viewPager.SetOnPageChangeListener(new EditorToolbarViewPagerListener(this));
                }
            }
        }

        public event EventHandler   ItemClick;

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            
            HorizontalScrollBarEnabled  = false;
            // FillViewport stretches the single child to the scroll view's width, so the weighted
            // tabs fill the whole strip when they fit.
            FillViewport                = true;
            // A view group skips OnDraw by default, and this turns drawing on so the borders and
            // indicator appear.
            SetWillNotDraw(false);

            // The parent must be an EditorDrawer, because the cast throws otherwise.
            _drawer             = (EditorDrawer)Parent;
            _titleOffset        = (int)(TitleOffsetDIPS * Resources.DisplayMetrics.Density);
            _borderPaint        = new Paint();
            _borderPaint.Color  = Resources.GetColor(Resource.Color.light_border);
            _indicatorPaint     = new Paint();
            _indicatorPaint.Color = Resources.GetColor(Resource.Color.colorAccent);

            // A scroll view holds one child, so a toolbar attached again replaces its old layout.
            if (_layout != null)
            {
                RemoveView(_layout);
            }

            _layout = new LinearLayout(Context);
            _layout.LayoutParameters    = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                                                                            ViewGroup.LayoutParams.WrapContent);
            _layout.Orientation = Orientation.Horizontal;
            _layout.SetGravity(GravityFlags.Center);
            AddView(_layout);

            if (_viewPager != null)
            {
                PopulateTabs();
                Scroll(_viewPager.CurrentItem, 0);
            }
        }

        void PopulateTabs()
        {
            _layout.RemoveAllViews();

            var adapter     = (EditorToolbarAdapter)_viewPager.Adapter;
            var inflater    = (LayoutInflater)Context.GetSystemService(Context.LayoutInflaterService);
            
            for (int i = 0; i < adapter.ToolbarCount; ++i)
            {
                var view                    = (LinearLayout)inflater.Inflate(Resource.Layout.item_editor_toolbar, null);
                view.SetMinimumWidth(Resources.GetDimensionPixelSize(Resource.Dimension.min_toolbar_size));
                view.SetGravity(GravityFlags.CenterHorizontal);
                // Weight 1 on every tab makes the tabs share the strip's width equally.
                view.LayoutParameters       = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                                                                            ViewGroup.LayoutParams.WrapContent, 1);
                view.WeightSum              = 1;
                // The boxed index identifies the tab; OnClick parses it back and EditorDrawer
                // casts it back.
                view.Tag                    = (Java.Lang.Object)i;
                ImageView icon              = view.FindViewById<ImageView>(Resource.Id.item_icon);
                icon.SetBackgroundResource(adapter.GetIcon(i));

                view.Click                  += OnClick;
                _layout.AddView(view);
            }
        }

        void OnClick(object sender, EventArgs e)
        {
            var view    = (LinearLayout)sender;
            if (view != null)
            {
                var adapter = (EditorToolbarAdapter)_viewPager.Adapter;
                int tag;

                if (int.TryParse(view.Tag.ToString(), out tag))
                {
                    // Only tabs with a fragment select a page. For example, tapping tab 2 selects
                    // page 1 and lights tab 2's icon, forced on even while the drawer is still
                    // closed, because the drawer opens only when ItemClick is raised next.
                    if (adapter.GetFragment(tag) != null)
                    {
                        UpdateSelectedTabView(tag - 1, true);
                        _viewPager.SetCurrentItem(tag - 1, true);
                    }
                                        
                    // ItemClick is raised for every tapped tab, tab 0 included, whether or not the
                    // tab has a fragment.
                    if (ItemClick != null) 
                    {
                        ItemClick(sender, e);
                    }
                }
            }
        }

        /// <summary>
        /// The position is a page index, and the highlighted tab is position + 1; when the drawer
        /// is closed and activateWhenClosed is false, all icons show as inactive.
        /// </summary>
        public void UpdateSelectedTabView(int position, bool activateWhenClosed = false)
        {
            var adapter = (EditorToolbarAdapter)_viewPager.Adapter;

            for (int i=0; i<_layout.ChildCount; ++i)
            {
                var childView   = _layout.GetChildAt(i);
                var icon        = childView.FindViewById<ImageView>(Resource.Id.item_icon);
                if (_drawer.IsOpen || activateWhenClosed)
                {
                    if ((position + 1) == i)
                    {
                        icon.SetBackgroundResource(adapter.GetActiveIcon(i));
                    }
                    else
                    {
                        icon.SetBackgroundResource(adapter.GetIcon(i));
                    }
                }
                else
                {
                    icon.SetBackgroundResource(adapter.GetIcon(i));
                }
            }
        }

        void OnViewPagerPageChanged(int position, float offset)
        {
            var adapter = (EditorToolbarAdapter)_viewPager.Adapter;

            // Notifies the fragment of the page being left before the selection changes, then the
            // newly shown one, so the two calls always come in that order, and only when the page
            // changes.
            bool changed = position != _selectedPosition;
            var lastFragment = adapter.GetToolbarFragment(_selectedPosition + 1);
            if (lastFragment != null && changed)
            {
                lastFragment.OnViewDisappeared();
            }

            _selectedPosition = position;
            _selectedOffset = offset;

            var fragment = adapter.GetToolbarFragment(_selectedPosition + 1);
            if (fragment != null && changed)
            {
                fragment.OnViewAppeared();
            }

            // The icons are refreshed and the view is invalidated, so OnDraw moves the indicator
            // to the new offset.
            UpdateSelectedTabView(position);
            Invalidate();
        }

        protected override void OnDraw(Canvas canvas)
        {
            int viewHeight   = Height;
            int childCount  = _layout.ChildCount;
            int tabPosition = _viewPager.CurrentItem + 1;

            // Top Border
            canvas.DrawRect(0, 0, Width, BorderThicknessDIPS, _borderPaint);

            // Bottom Border
            if (_drawer.IsOpen)
            {
                canvas.DrawRect(0, viewHeight - BorderThicknessDIPS, Width, viewHeight, _borderPaint);
            }

            // The indicator, like the bottom border, is drawn only while the drawer is open; its
            // tab is the pager's current item plus one.
            if (childCount > 0 && _drawer.IsOpen)
            {
                View selectedTitle = _layout.GetChildAt(tabPosition);
                int selectedLeft = selectedTitle.Left;
                int selectedRight = selectedTitle.Right;
                // While the pager is between pages, the indicator's edges are blended toward the
                // next tab by the offset. For example, a current tab from 100 to 200, a next tab
                // from 200 to 300 and an offset of 0.25 give 125 to 225. The last tab has no next
                // tab, so it is never blended.
                if (_selectedOffset > 0 && tabPosition < (childCount - 1))
                {
                    View nextTitle = _layout.GetChildAt(tabPosition + 1);
                    selectedLeft = (int)(_selectedOffset * nextTitle.Left + (1.0f - _selectedOffset) * selectedLeft);
                    selectedRight = (int)(_selectedOffset * nextTitle.Right + (1.0f - _selectedOffset) * selectedRight);
                }
                // The indicator is its DIP thickness times the display density tall, measured up
                // from the bottom edge.
                canvas.DrawRect(selectedLeft, viewHeight - IndicatorThicknessDIPS * Resources.DisplayMetrics.Density, selectedRight, viewHeight, _indicatorPaint);
            }            
        }

        void Scroll(int position, int offset)
        {
            int childCount = _layout.ChildCount;
            // The position is a page index checked against the tab count, but the tab read is
            // position + 1; past the last tab GetChildAt returns null, which the null check below
            // catches.
            if (childCount == 0 || position < 0 || position >= childCount)
            {
                return;
            }

            // Tabs are the page index + 1.
            View selectedView = _layout.GetChildAt(position + 1);
            if (selectedView != null)
            {
                int newScrollX = selectedView.Left + offset;
                if (position > 0 || offset > 0)
                {
                    // Every position except the very start backs off by the title offset, so the
                    // selected tab isn't flush with the left edge. For example, density 2 gives 48
                    // px, so a tab at Left 300 with offset 0 and position 2 scrolls to 252.
                    newScrollX -= _titleOffset;
                }
                ScrollTo(newScrollX, 0);
            }
        }

        class EditorToolbarViewPagerListener : ViewPager.SimpleOnPageChangeListener
        {
            readonly EditorToolbar  _toolbar;
            int                     _state;
            
            public EditorToolbarViewPagerListener(EditorToolbar toolbar)
            {
                _toolbar = toolbar;
            }

            public override void OnPageScrolled(int position, float offset, int offsetPixels)
            {
                var childCount = _toolbar._layout.ChildCount;
                if (childCount == 0 || position < 0 || position >= childCount)
                {
                    return;
                }

                _toolbar.OnViewPagerPageChanged(position, offset);

                var titleView = _toolbar._layout.GetChildAt(position);
                // The fraction toward the next page becomes pixels using the width of the layout
                // child at the page index. For example, offset 0.5 and width 160 give 80.
                var currentItemOffset = titleView != null ? (int)(offset * titleView.Width) : 0;
                _toolbar.Scroll(position, currentItemOffset);
            }

            public override void OnPageScrollStateChanged(int state)
            {
                _state = state;
            }

            public override void OnPageSelected(int position)
            {
                // Selections made while dragging or settling are already reported through
                // OnPageScrolled, so only selections made while the pager is idle are applied
                // here.
                if (_state == ViewPager.ScrollStateIdle)
                {
                    _toolbar.OnViewPagerPageChanged(position, 0);
                    _toolbar.Scroll(position, 0);
                }
            }
        }
    }
}
