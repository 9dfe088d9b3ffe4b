using Android.Content;
using Android.Graphics;
using Android.Support.V4.View;
using Android.Util;
using Android.Views;

namespace Dravevik.Views
{
    /// <summary>
    /// ViewPager indicator container to render circle indicators.
    /// </summary>
    public class ViewPagerIndicator : View
    {
        /// <summary>
        /// Sizes are in raw pixels, not scaled for screen density.
        /// </summary>
        private const int CircleRadius = 10;
        private const int CircleMargin = 30;

        private ViewPager _viewPager;
        private Paint _normalPaint;
        private Paint _selectedPaint;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ViewPagerIndicator(Context context) : base(context)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ViewPagerIndicator(Context context, IAttributeSet attrs) : base(context, attrs, 0)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ViewPagerIndicator(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// Get or set the view pager property.
        /// </summary>
        /// <value>The view pager.</value>
        public ViewPager ViewPager
        {
            get { return _viewPager; }
            set
            {
                if (_viewPager != null)
                {
                    _viewPager.PageSelected -= OnViewPagerPageSelected;
                }

                _viewPager = value;

                if (_viewPager != null)
                {
                    // The previous pager's handler was removed above, so one redraw per page change.
                    _viewPager.PageSelected += OnViewPagerPageSelected;
                }
            }
        }

        private void OnViewPagerPageSelected(object sender, ViewPager.PageSelectedEventArgs e)
        {
            // Redraw so the highlighted dot follows the current page.
            Invalidate();
        }

        /// <summary>
        /// Called when the view window has been attached.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();

            // Plain Views skip OnDraw by default; this turns drawing on.
            SetWillNotDraw(false);

            _normalPaint = new Paint();
            _normalPaint.Color = Color.Black;
            // Unselected dots are translucent black, with an alpha of 60 out of 255.
            _normalPaint.Alpha = 60;

            _selectedPaint = new Paint();
            _selectedPaint.Color = Resources.GetColor(Resource.Color.purple);
            _selectedPaint.Alpha = 255;
        }

        /// <summary>
        /// Called when the view draw method is called.
        /// </summary>
        protected override void OnDraw(Canvas canvas)
        {
            // The row of dots is centred on the view's middle. With 5 pages the first dot sits
            // (5 - 1) * 40 / 2 = 80 px left of centre, with 4 pages 60 px.
            int y = Height / 2;
            // Requires ViewPager and its Adapter to be set before the first draw.
            int x = Width / 2 - (_viewPager.Adapter.Count - 1) * (CircleRadius + CircleMargin) / 2;

            for (int i = 0; i < _viewPager.Adapter.Count; i++)
            {
                Paint p = _normalPaint;

                if (i == _viewPager.CurrentItem)
                {
                    p = _selectedPaint;
                }

                canvas.DrawCircle(x + i * (CircleRadius + CircleMargin), y, CircleRadius, p);
            }
        }
    }
}
