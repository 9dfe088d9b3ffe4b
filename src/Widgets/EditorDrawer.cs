/*
 * Holds the editor toolbar and its pages, and sizes itself to either the toolbar alone when closed
 * or a taller height when open. Open, Close and Toggle change only the open flag and then request
 * layout, so OnMeasure picks the matching height. Toolbar tab clicks drive the flag: tab 0 closes
 * the drawer and any other tab opens it. EditorToolbar reads IsOpen when it draws and when it
 * picks icons, so Toolbar must be set before opening, closing or measuring.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;
using Android.Widget;
using Dravevik.Models.Creation;
using Dravevik.Utils;
using Dravevik.Views;
using Dravevik.Widgets;

namespace Dravevik.Widgets
{
    [Preserve(AllMembers = true)]
    public class EditorDrawer : LinearLayout
    {
        public const string BundleDrawerOpen = "drawer_open";
        public const string BundleDrawerTab = "drawer_tab";

        private bool                _open;
        private int                 _parentHeight;
        private EditorToolbar       _toolbar;
        private ViewPager           _viewPager;
        private IEditorDrawerListener    _listener;

        /// <summary>
        /// Constructor for creating from Java.
        /// </summary>
        /// <param name="context"></param>
        public EditorDrawer(Context context) : base(context)
        {
        }

        /// <summary>
        /// Constructor for creating from XML
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        public EditorDrawer(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Setup(attrs, 0);
        }

        /// <summary>
        /// Constructor for creating from XML
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        /// <param name="defStyle"></param>
        public EditorDrawer(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Setup(attrs, defStyle);
        }

        public SequenceModel    Sequence    { get; set; }
        public bool             IsOpen      { get { return _open; } }

        public EditorToolbar Toolbar
        {
            get { return _toolbar; }
            set
            {
                _toolbar = value;
                if (_toolbar != null)
                {
                    // Tab clicks are subscribed here, and each tab's Tag carries the index that
                    // OnToolbarClicked reads back.
                    _toolbar.ItemClick += OnToolbarClicked;
                }
            }
        }

        public ViewPager ViewPager
        {
            get { return _viewPager; }
            set { _viewPager = value; }
        }

        public int AvailableHeight { get; set; }
        public int MaximumHeight { get; set; }

        public int CurrentTab
        {
            // This is the pager's page index, which is the toolbar tab index minus one.
            get { return _viewPager.CurrentItem; }
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        public void Open()
        {
            _open = true;

            RequestLayout();
            // The toolbar is laid out again too, because it draws its bottom border and indicator
            // only while the drawer is open.
            _toolbar.RequestLayout();
        }

        public void Close()
        {
            _open = false;

            RequestLayout();
            _toolbar.RequestLayout();

            // With the drawer now closed and no forcing flag, this call resets every tab icon to
            // its inactive form.
            _toolbar.UpdateSelectedTabView(0);
        }

        public void SetToolbarFragmentListener(IEditorDrawerListener listener)
        {
            _listener = listener;
        }

        void Setup(IAttributeSet attrs, int defStyle)
        {
            var attributes = Context.Theme.ObtainStyledAttributes(attrs, Resource.Styleable.EditorDrawer, defStyle, 0);
            // The defaults are -1 for the height left free and 500 pixels for the cap. A drawer
            // built by the Java constructor skips this, so both heights stay 0 unless set in code.
            AvailableHeight = attributes.GetDimensionPixelSize(Resource.Styleable.EditorDrawer_availableHeight, -1);
            MaximumHeight = attributes.GetDimensionPixelSize(Resource.Styleable.EditorDrawer_maximumHeight, 500);
            attributes.Recycle();
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            if (_parentHeight == 0)
            {
                // The parent's height is 0 until the parent has been laid out, so it is re-read on
                // each measure until it is known, and then kept.
                _parentHeight = ((View)Parent).Height;
            }

            int height;

            if (IsOpen)
            {
                // The open height is the parent height minus the space to leave free, capped at
                // MaximumHeight. For example, a parent of 1800, AvailableHeight of 1000 and
                // MaximumHeight of 500 give min(800, 500) = 500.
                height = Math.Min(_parentHeight - AvailableHeight, MaximumHeight);
            }
            else
            {
                MeasureChild(_toolbar, widthMeasureSpec, heightMeasureSpec);
                height = _toolbar.MeasuredHeight;
            }

            // The chosen height is forced with Exactly mode, whatever the parent offered.
            base.OnMeasure(widthMeasureSpec, MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
        }

        void OnToolbarClicked(object sender, EventArgs e)
        {
            LinearLayout layout = sender as LinearLayout;
            if (layout != null)
            {
                int position = (int)layout.Tag;
                if (position != 0)
                {
                    if (!IsOpen)
                    {
                        Open();
                    }
                }
                else
                {
                    if (IsOpen)
                    {
                        Close();
                    }
                }
            }
        }
    }
}
