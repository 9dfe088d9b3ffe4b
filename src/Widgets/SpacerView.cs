/*
 * Takes a percentage of the space offered along one axis, minus half the size of the view that
 * follows it in the parent, so that view's centre can sit at the percentage point. Percentage and
 * orientation come from XML attributes, and a layout change on the sibling marks the spacer to be
 * measured again. A spacer built by the Java constructor skips attribute reading, so both values
 * stay at their defaults unless set in code.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Dravevik.Utils;

namespace Dravevik.Widgets
{
    [Preserve(AllMembers = true)]
    public class SpacerView : RelativeLayout
    {
        View                _sibling;

        /// <summary>
        /// Constructor for creating from Java
        /// </summary>
        /// <param name="context"></param>
        public SpacerView(Context context) : base(context)
        {
        }

        /// <summary>
        /// Constructor for creating from XML
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        public SpacerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Setup(attrs, 0);
        }

        /// <summary>
        /// Constructor for creating from XML
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        /// <param name="defStyle"></param>
        public SpacerView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Setup(attrs, defStyle);
        }

        public float Percentage { get; set; }
        public OrientationMode Orientation { get; set; }

        void Setup(IAttributeSet attrs, int defStyle)
        {
            var attributes = Context.Theme.ObtainStyledAttributes(attrs, Resource.Styleable.SpacerView, defStyle, 0);
            // Percentage is on a 0 to 100 scale and defaults to 0.
            Percentage  = attributes.GetFloat(Resource.Styleable.SpacerView_percentage, 0);
            Orientation = EnumHelper.Parse<OrientationMode>(attributes.GetString(Resource.Styleable.SpacerView_orientation));
            attributes.Recycle();
        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();

            if (Parent is ViewGroup)
            {
                var view = (ViewGroup)Parent;
                // Takes the view that follows this one in the parent. Without one (the spacer is
                // the last child), OnMeasure takes the sibling's size as zero.
                _sibling = view.GetChildAt(view.IndexOfChild(this) + 1);
                if (_sibling != null)
                {
                    // Subscribing to the sibling's layout changes lets a new sibling size be taken
                    // into account.
                    _sibling.LayoutChange += OnSiblingLayoutChanged;
                }
            }
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            if (Orientation == OrientationMode.Horizontal)
            {
                int width = MeasureSpec.GetSize(widthMeasureSpec);
                int siblingWidth = _sibling != null ? _sibling.Width / 2 : 0;
                // For example, width 1000, Percentage 30 and a sibling 200 wide give 300 - 100 =
                // 200 pixels, forced with Exactly mode. The sibling's current Width is used, which
                // is 0 before the sibling has been laid out.
                widthMeasureSpec  = MeasureSpec.MakeMeasureSpec((int)((width * (Percentage / 100.0f)) - siblingWidth), MeasureSpecMode.Exactly);
            }
            else
            {
                int height = MeasureSpec.GetSize(heightMeasureSpec);
                int siblingHeight = _sibling != null ? _sibling.Height / 2 : 0;
                // Vertical mode does the same with heights, and the width spec is passed on
                // unchanged.
                heightMeasureSpec = MeasureSpec.MakeMeasureSpec((int)((height * (Percentage / 100.0f)) - siblingHeight), MeasureSpecMode.Exactly);
            }
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        void OnSiblingLayoutChanged (object sender, LayoutChangeEventArgs e)
        {
            // ForceLayout only marks this view to be measured again; it does not schedule a pass,
            // so the new size applies at the next layout.
            ForceLayout();
        }

        public enum OrientationMode
        {
            Horizontal = 0,
            Vertical = 1
        }
    }
}
