/*
 * Pages through a word's clips in an endless adapter. The constructor puts one built-in
 * remote-video slice ahead of the word's own slices. OnFetchMore interleaves further API slices
 * with Giphy extras. CreateItemView binds a thumbnail loader chosen by slice type.
 * SelectedItemClicked starts or toggles video on the selected slice and keeps that holder in
 * _holder, so clicking another item or scrolling pauses and releases it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Provider;
using Android.Util;
using Android.Views;
using Android.Widget;
using Dravevik.Models.Creation;
using Dravevik.Widgets;
using Point = Android.Graphics.Point;
using Dravevik.Utils;
using ModernHttpClient;

namespace Dravevik.Views
{
	public class WordClipsPagerAdapter : EndlessAdapter<SliceModel>
	{
		/// <summary>
		/// Derives from Java.Lang.Object so it can be stored in View.Tag. It caches the item's
		/// views and the slice currently bound to them.
		/// </summary>
		private class ViewHolder : Java.Lang.Object
		{
			public SliceModel Slice { get; set; }

			public BackgroundImageView Thumbnail { get; set; }

			public RemoteVideoTextureView Video { get; set; }
		}

		private readonly SentencePagerAdapter.SentenceWordFragment _fragment;
		private readonly WordModel _word;
		/// <summary>
		/// Holder whose video was last started. It is cleared when another item's video replaces it
		/// or when a scroll stops playback.
		/// </summary>
		private ViewHolder _holder;
		/// <summary>
		/// Giphy paging offset: it starts at 5 and grows by 5 on every fetch.
		/// </summary>
		private int _giphyOffset = 5;

		public WordClipsPagerAdapter(SentencePagerAdapter.SentenceWordFragment fragment, WordModel word)
		{
			_fragment = fragment;
			_word = word;
			_content = new List<SliceModel>();
			var deviceFakeSlice = new SliceModel
			{
				Id = "a3eaed7dc259e4c5d3eabe8dc700a1b4",
				Type = SliceModel.SliceType.RemoteVideo,
				ServerEndpoint = "http://assets.dravevik.com/w.com/slice",
				VideoSDPath = "/000000001_h00/a3eaed7dc259e4c5d3eabe8dc700a1b4/low.mp4",
				VideoHDPath = "/000000001_h00/a3eaed7dc259e4c5d3eabe8dc700a1b4/high.mp4",
				ThumbnailPath = "/000000001_h00/a3eaed7dc259e4c5d3eabe8dc700a1b4/thumbnail.jpg",
				ScreenshotPath = "/000000001_h00/a3eaed7dc259e4c5d3eabe8dc700a1b4/screenshot.jpg"
			};
			_content.Add(deviceFakeSlice);
			_content.AddRange(_word.Slices);
			// The count excludes the built-in slice. If the word brought fewer than FetchLimit
			// slices, no further fetch is attempted.
			if (_word.Slices.Count < FetchLimit)
			{
				IsMoreAvailable = false;
			}
		}

		public void UpdateUserSlice(SliceModel slice)
		{
			// Only UserImage and UserVideo slices are removed before the new slice goes to index
			// 0; UserEditedVideo entries stay.
			_content.RemoveAll(s => s.Type == SliceModel.SliceType.UserImage || s.Type == SliceModel.SliceType.UserVideo);
			_content.Insert(0, slice);
			NotifyDataSetChanged();
		}

		protected override async Task<List<SliceModel>> OnFetchMore()
		{
			// The API call gets the current contents and Giphy gets the offset; the two calls are
			// awaited one after the other.
			var slices = await Global.API.FetchMoreSlices(_word, _content);
			var extras = await Global.GiphyAPI.FetchMoreSlices(_word, _giphyOffset);
			Console.WriteLine("Slices: {0}", slices.Count);
			Console.WriteLine("Extras: {0}", extras.Count);

			var results = new List<SliceModel>();
			// The offset advances even when Giphy returned fewer than 5 items.
			_giphyOffset += 5;
			// Paging ends only when both sources return fewer than 5 items.
			if (slices.Count < 5 && extras.Count < 5)
			{
				IsMoreAvailable = false;
			}
			var max = slices.Count + extras.Count;
			// Alternates the two lists: an extra on even i or once slices run out, otherwise a
			// slice. With slices S1,S2 and extras E1,E2,E3 the result is E1,S1,E2,S2,E3. Both
			// input lists are emptied in the process.
			for (var i = 0; i < max; i++)
			{
				SliceModel slice = null;
				if (extras.Count > 0)
				{
					if (slices.Count == 0 || i % 2 == 0)
					{
						slice = extras[0];
						extras.Remove(slice);
					}
				}
				if (slice == null && slices.Count > 0)
				{
					slice = slices[0];
					slices.Remove(slice);
				}
				if (slice != null)
				{
					results.Add(slice);
				}
			}
			Console.WriteLine("Results: {0}", results.Count);
			Console.WriteLine("Results Done");
			return results;
		}

		protected override View CreateItemView(SliceModel item, int position, View view, ViewGroup container)
		{
			ViewHolder holder;
			// Recycled views reuse the holder from Tag. Every per-item setting below is reset on
			// each bind so values left by an earlier item don't carry over.
			if (view == null)
			{
				view = View.Inflate(Application.Context, Resource.Layout.WordClipsFragmentItem, null);
				holder = new ViewHolder
				{
					Thumbnail = view.FindViewById<BackgroundImageView>(Resource.Id.lvSentence),
					Video = view.FindViewById<RemoteVideoTextureView>(Resource.Id.vvPlayer)
				};
				holder.Thumbnail.DefaultSource = new ColorDrawable(Color.Black);
				holder.Video.IsHidingControls = true;
				view.Tag = holder;
			}
			else
			{
				holder = (ViewHolder)view.Tag;
			}
			holder.Slice = item;
			holder.Thumbnail.Path = item.Id.ToString();
			holder.Thumbnail.ThumbnailScale = 0;
			holder.Thumbnail.DefaultSource = new ColorDrawable(new Color(ColorHelper.GenerateRandomTintedColor(0.75f).ToArgb()));
			holder.Video.Visibility = ViewStates.Gone;
			if (item.Type == SliceModel.SliceType.RemoteVideo)
			{
				holder.Thumbnail.ThumbnailScale = 0.15f;
			}
			if (item.Type == SliceModel.SliceType.RemoteVideo || item.Type == SliceModel.SliceType.GiphyVideo)
			{
				// The loader blocks on the HTTP calls. A non-success status returns a null bitmap.
				holder.Thumbnail.Source = () =>
				{
					Bitmap bitmap = null;
					using (var client = new HttpClient(new NativeMessageHandler()))
					{
						var response = client.GetAsync(item.ThumbnailUrl).Result;
						if (response.IsSuccessStatusCode)
						{
							using (var stream = response.Content.ReadAsStreamAsync().Result)
							{
								var options = new BitmapFactory.Options();
								// First pass reads only the size. If either side exceeds 200, the
								// target becomes 35% of it; for example, 640x360 gives 224x126 for
								// the sample-size calculation.
								options.InJustDecodeBounds = true;
								BitmapFactory.DecodeStream(stream, null, options);
								var imageWidth = options.OutWidth;
								var imageHeight = options.OutHeight;
								if (imageWidth > 200 || imageHeight > 200)
								{
									imageWidth = (int)(imageWidth * 0.35f);
									imageHeight = (int)(imageHeight * 0.35f);
								}
								options.InSampleSize = BitmapHelper.CalculateSampleSize(options, imageWidth, imageHeight);
								options.InJustDecodeBounds = false;
								if (stream.CanSeek)
								{
									// Rewinds so the full decode starts from the first byte after
									// the bounds pass.
									stream.Seek(0, SeekOrigin.Begin);
								}
								bitmap = BitmapFactory.DecodeStream(stream, null, options);
							}
						}
					}
					return bitmap;
				};
			}
			else if (item.Type == SliceModel.SliceType.UserImage || item.Type == SliceModel.SliceType.UserVideo)
			{
				// A thumbnail path ending in a known video extension, in any letter case, gets a
				// video frame thumbnail; anything else is decoded as an image within 300x169.
				if (Constants.GalleryMediaVideoExtensions.Any(ext => item.ThumbnailPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
				{
					holder.Thumbnail.Source = () => ThumbnailUtils.CreateVideoThumbnail(item.ThumbnailPath, ThumbnailKind.MiniKind);
				}
				else
				{
					holder.Thumbnail.Source = () => BitmapHelper.DecodeBitmap(item.ThumbnailPath, 300, 169).Result;
				}
			}
			else if (item.Type == SliceModel.SliceType.UserEditedVideo)
			{
				holder.Thumbnail.Source = () => BitmapHelper.DecodeBitmap(item.ThumbnailPath, 300, 169).Result;
			}
			return view;
		}

		internal void SelectedItemClicked(View view)
		{
			var holder = view.Tag as ViewHolder;
			if (holder != null)
			{
				// A different item's video is paused, released and forgotten before this item is
				// handled. Items are compared by video source path against the slice's local path.
				if (_holder != null && _holder.Video.SourcePath != holder.Slice.LocalPath)
				{
					if (_holder.Video.MediaPlayer != null)
					{
						_holder.Video.Pause();
						_holder.Video.Release();
					}
					_holder = null;
				}
				// Playback happens only for the word's selected slice, and never for user images.
				if (holder.Slice == _word.SelectedSlice && holder.Slice.Type != SliceModel.SliceType.UserImage)
				{
					var path = Global.Cache.FetchPath(Storage.Cache.PackageCreation, Storage.Cache.BundleSlices, holder.Slice.Id.ToString(), "low.mp4");
					// If this media is already loaded, the click toggles between pause and resume.
					if (holder.Video.MediaPlayer != null && (holder.Video.Path == path || holder.Video.SourcePath == holder.Slice.LocalPath))
					{
						if (holder.Video.MediaPlayer.IsPlaying)
						{
							holder.Video.Pause();
						}
						else
						{
							holder.Video.Resume(-1);
						}
					}
					else
					{
						// Otherwise the video view is shown, pointed at the cached low.mp4 path
						// and set to autoplay. Remote and Giphy slices stream their SD video into
						// it; user videos use their local file.
						holder.Video.Visibility = ViewStates.Visible;
						holder.Video.Path = path;
						holder.Video.AutoPlay = true;
						switch (holder.Slice.Type)
						{
							case SliceModel.SliceType.RemoteVideo:
							case SliceModel.SliceType.GiphyVideo:
								holder.Video.Source = async () =>
								{
									using (var client = new HttpClient(new NativeMessageHandler()))
									using (var stream = await client.GetStreamAsync(holder.Slice.VideoSDUrl))
									{
										await holder.Video.SaveFromStreamAsync(stream);
									}
								};
								break;
							case SliceModel.SliceType.UserVideo:
							case SliceModel.SliceType.UserEditedVideo:
								holder.Video.SourcePath = holder.Slice.LocalPath;
								break;
							case SliceModel.SliceType.UserImage:
								break;
						}
					}
					// Kept even on the toggle path, so later clicks and scrolls can release this
					// video.
					_holder = holder;
				}
			}
		}

		public override void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
		{
			// Only a video that is actually playing is paused, released and forgotten before the
			// base scroll handling runs.
			if (_holder != null && _holder.Video != null && _holder.Video.MediaPlayer != null && _holder.Video.MediaPlayer.IsPlaying)
			{
				_holder.Video.Pause();
				_holder.Video.Release();
				_holder = null;
			}
			base.OnScroll(view, firstVisibleItem, visibleItemCount, totalItemCount);
		}
	}
}
