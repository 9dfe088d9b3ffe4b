using System;
using System.Threading.Tasks;
using Android.Graphics;

namespace Dravevik.Utils
{
	public static class BitmapHelper
	{
		/// <summary>
		/// Decodes an image file off the calling thread, sampled down to about the size asked for.
		/// </summary>
		public static Task<Bitmap> DecodeBitmap(string path, int width, int height)
		{
			return Task.Run(() =>
			{
				BitmapFactory.Options options = new BitmapFactory.Options();
				options.InJustDecodeBounds = true;
				BitmapFactory.DecodeFile(path, options);

				options.InSampleSize = CalculateSampleSize(options, width, height);
				options.InJustDecodeBounds = false;
				return BitmapFactory.DecodeFile(path, options);
			});
		}

		/// <summary>
		/// The largest power of two that keeps both sides at least as large as asked.
		/// </summary>
		public static int CalculateSampleSize(BitmapFactory.Options options, int width, int height)
		{
			int sampleSize = 1;

			if (options.OutHeight > height || options.OutWidth > width)
			{
				int halfHeight = options.OutHeight / 2;
				int halfWidth = options.OutWidth / 2;

				while ((halfHeight / sampleSize) >= height && (halfWidth / sampleSize) >= width)
				{
					sampleSize *= 2;
				}
			}

			return sampleSize;
		}
	}
}
