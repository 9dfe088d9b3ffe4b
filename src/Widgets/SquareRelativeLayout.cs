using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;

namespace Dravevik.Widgets
{
    [Preserve(AllMembers = true)]
    public class SquareRelativeLayout : RelativeLayout
    {
        /// <summary>
        /// Constructor for creating from Java
        /// </summary>
        /// <param name="context"></param>
        public SquareRelativeLayout(Context context) : base(context) 
        {
        }

        /// <summary>
        /// Constructor for creating from XML
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        public SquareRelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {            
        }

        /// <summary>
        /// Constructor for creating from XML
        /// </summary>
        /// <param name="context"></param>
        /// <param name="attrs"></param>
        /// <param name="defStyle"></param>
        public SquareRelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {            
        }

        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            base.OnMeasure(widthMeasureSpec, widthMeasureSpec);
        }
    }
}
