/*
 * Lets the user frame a still image for a 16:9 clip. OnCreate reads the image's pixel size without
 * decoding it, and the view shows a reduced copy. The first layout pass computes a centred 16:9
 * crop into the shared trim data and positions the preview to match. Done passes that data on to
 * RenderFragment through Navigate. Back returns to the camera screen when the host activity was
 * started from the camera.
 */
using System;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Dravevik.Utils;
using Dravevik.Widgets;

namespace Dravevik.Fragments.Trim
{
    /// <summary>
    /// Image trim fragment.
    /// </summary>
    public class ImageTrimFragment : BaseFragment,
        ViewTreeObserver.IOnGlobalLayoutListener
    {
        /// <summary>
        /// This is the fraction of the original width and height asked for when decoding the
        /// preview bitmap, so a 4000 x 3000 image is decoded at 400 x 300.
        /// </summary>
        private const float BitmapScale = 0.1f;

        private BackgroundImageView _imageView;
        private int _originalWidth;
        private int _originalHeight;

        /// <summary>
        /// Constructor.
        /// </summary>
        public ImageTrimFragment()
        {
        }

        /// <summary>
        /// Called when the fragment is created.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            // The base call must come first because it fills _slice and _data from the arguments,
            // and the next lines read _slice.LocalPath.
            base.OnCreate(savedInstanceState);
            var options = new BitmapFactory.Options();
            // Only the file header is read, so OutWidth and OutHeight give the full pixel size
            // without allocating the bitmap.
            options.InJustDecodeBounds = true;
            BitmapFactory.DecodeFile(_slice.LocalPath, options);
            _originalWidth = options.OutWidth;
            _originalHeight = options.OutHeight;
        }

        /// <summary>
        /// Called when the fragment view is created.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.Screen_TrimClip_Image, container, false);

            _imageView = view.FindViewById<BackgroundImageView>(Resource.Id.BackgroundImageView);
			_imageView.ThumbnailScale = 0.25f;
            // A new GUID is assigned on each view creation, so two views created here never share
            // a Path value.
            _imageView.Path = Guid.NewGuid().ToString();
            _imageView.SetScaleType(ImageView.ScaleType.FitCenter);
			// Source is a deferred callback that decodes at the reduced size and blocks on the
			// task's Result on whatever thread the view calls it from.
			_imageView.Source =  () =>
			{
				return BitmapHelper.DecodeBitmap(_slice.LocalPath, (int)(_originalWidth * BitmapScale), (int)(_originalHeight * BitmapScale)).Result;
    		};
            // The view's measured width only exists after layout, so the crop is computed in
            // OnGlobalLayout rather than here.
            _imageView.ViewTreeObserver.AddOnGlobalLayoutListener(this);
            return view;
        }

        /// <summary>
        /// Called when the view is ready for rendering.
        /// </summary>
        public void OnGlobalLayout()
        {
            int width = _originalWidth;
            int height = _originalHeight;
            // This is original pixels per displayed pixel: a 4000 px wide image in a 1000 px view
            // gives 4.0, and the view is then sized to 1000 x 750.
            float scaleFactor = width / (float)_imageView.Width;

            _imageView.LayoutParameters.Width = (int)(width / scaleFactor);
            _imageView.LayoutParameters.Height = (int)(height / scaleFactor);
            _imageView.LayoutParameters = _imageView.LayoutParameters;

            // The crop starts as the whole image with no zoom, and then one axis is cut down to
            // 16:9.
            _data.Width = width;
            _data.Height = height;
            _data.Scale = 1.0f;

            float displayRatio = (float)width / height;

            // For 4000 x 3000 the ratio is about 1.33, so the else branch runs: diff is 3000 -
            // 2250 = 750, Height becomes 2250 and Y becomes 375. An exact 16:9 image takes neither
            // branch, so X and Y keep the values from the arguments.
            if (displayRatio > 16 / 9f)
            {
                float diff = width - height * (16 / 9f);

                _data.Width = (int)Math.Round(width - diff);
                _data.X = (int)(diff / 2);
            }
            else if (displayRatio < 16 / 9f)
            {
                float diff = height - width * (9 / 16f);

                _data.Height = (int)Math.Round(height - diff);
                _data.Y = (int)(diff / 2);
            }

            // This is displayed pixels per crop pixel on each axis: in the example, 1000 / 4000 =
            // 0.25 across and 750 / 2250 ≈ 0.333 down.
            float scaleX = _imageView.LayoutParameters.Width / (float)_data.Width;
            float scaleY = _imageView.LayoutParameters.Height / (float)_data.Height;

            _imageView.TranslationX = 0;
            // A 16:9 band of the parent's width is centred vertically using integer division, so a
            // 1000 x 1200 parent gives (1200 - 562) / 2 = 319.
            _imageView.TranslationY = ((_imageView.Parent as View).Height - (_imageView.Parent as View).Width * 9 / 16) / 2;

            // The view is then shifted by the crop origin; in the example Y is 375, so
            // TranslationY drops by 375 * 0.333 / 2 * 4 ≈ 250.
            _imageView.TranslationX -= _data.X * scaleX / 2 * scaleFactor;
            _imageView.TranslationY -= _data.Y * scaleY / 2 * scaleFactor;

            // Removing the listener limits this to the first layout pass, so later layouts don't
            // recompute the crop or move the view again.
            _imageView.ViewTreeObserver.RemoveOnGlobalLayoutListener(this);
        }

        /// <summary>
        /// Called when the option menu is created.
        /// </summary>
        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            menu.Clear();
            inflater.Inflate(Resource.Menu.TrimMenu, menu);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Called when an option menu is selected.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.ActionDone)
            {
                // Navigate copies the slice and the crop computed in OnGlobalLayout into the
                // render fragment's arguments.
                Navigate(new RenderFragment());

                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Called when the back button is pressed.
        /// </summary>
        public override bool OnBackPressed()
        {
            // The host has to be a TrimSliceActivity, or this cast throws; returning true tells
            // the caller the press was handled, while the base returns false.
            if (((Dravevik.Activities.TrimSliceActivity)Activity).IsStartedFromCamera)
            {
                Navigate(new CameraFragment());

                return true;
            }

            return base.OnBackPressed();
        }
    }
}
