/*
 * Shows a grid-based media browser over three fixed storage roots, so the user can pick a photo or
 * video and turn it into a slice for the listener. Navigation goes through
 * GalleryAdapter.FetchItems: it stores the target path, scans on a worker thread, and shows the
 * result on the UI thread only if that path is still current. The root listing merges an All
 * Videos entry with the media folders found under each root, and a folder tap fetches that folder.
 * The first tap on a file selects it and reports a new slice; a second tap on the same selection
 * opens the trimming screen, whose result is reported again. The listing is cleared on pause and
 * rebuilt from the root on resume, and the back key climbs one level at a time.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dravevik.Utils;
using Dravevik.Activities;
using Dravevik.Data;
using Dravevik.Models.Creation;
using Dravevik.Widgets;

namespace Dravevik.Fragments.Creation.Customise
{
	public class GalleryFragment : BaseToolbarFragment
	{
		GalleryAdapter _adapter;
		GridView _gridView;
		/// <summary>
		/// The slice built on the last selecting tap. A second tap on the same item sends this
		/// slice to trimming, so it must stay paired with SelectedItem.
		/// </summary>
		SliceModel _slice;

		public GalleryFragment() :
			base()
		{
		}

		#region BaseFragment implementation

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.fragment_customise_gallery, container, false);
			// Roots are scanned in this order. A root that does not exist on the device adds no
			// items, because every scan first checks Directory.Exists.
			var roots = new string[]
			{
				"/storage/emulated/0/DCIM",
				"/storage/sdcard1/DCIM",
				Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik")
			};
			_adapter = new GalleryAdapter(this, roots);
			_gridView = view.FindViewById<GridView>(Resource.Id.grid_view);
			_gridView.Adapter = _adapter;
			_gridView.ItemClick += OnItemClick;
			return view;
		}

		public override void OnViewAppeared()
		{
		}

		public override void OnViewDisappeared()
		{
		}

		public override void OnResume()
		{
			base.OnResume();
			// Pause empties the adapter, so each resume starts again from the root listing rather
			// than the folder shown before.
			_adapter.FetchItems(GalleryAdapter.RootPath);
		}

		public override void OnPause()
		{
			// Reset nulls the current path, so a scan still running when the fragment pauses
			// cannot fill the grid afterwards.
			_adapter.Reset();
			base.OnPause();
		}

		#endregion

		void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// A folder is opened in place; the selection and _slice are not touched here, but the
			// new listing clears SelectedItem when it arrives.
			GalleryItem item = _adapter[e.Position];
			if (item.IsDirectory)
			{
				_adapter.FetchItems(item.Path);
				return;
			}
			// Both checks matter: after a listing is refreshed SelectedItem is null, so a tap only
			// selects again, even if _slice is still set from before.
			if (_adapter.SelectedItem == item && _slice != null)
			{
				var intent = new Intent(Activity, typeof(TrimSliceActivity));
				intent.PutExtra(TrimSliceActivity.BundleSlice, new SliceParcel(_slice));
				StartActivityForResult(intent, TrimSliceActivity.RequestTrimSlice);
			}
			else
			{
				_adapter.SelectedItem = item;
				// Each selecting tap makes a fresh slice with a new Guid, so tapping two different
				// files reports two distinct slices.
				_slice = new SliceModel();
				_slice.Id = Guid.NewGuid().ToString();
				_slice.LocalPath = item.Path;
				_slice.ThumbnailPath = item.ThumbnailPath;
				// Any file that is not an image is treated as a user video.
				_slice.Type = SliceModel.SliceType.UserVideo;
				if (item.IsImage)
				{
					_slice.Type = SliceModel.SliceType.UserImage;
				}
				_listener.OnUserSliceInserted(_slice);
			}
		}

		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			// A cancelled trim is ignored, and the untrimmed slice reported on the first tap stays
			// with the listener.
			if (requestCode == TrimSliceActivity.RequestTrimSlice && resultCode == (int)Android.App.Result.Ok)
			{
				var parcel = data.GetParcelableExtra(TrimSliceActivity.BundleSlice) as SliceParcel;
				if (parcel != null)
				{
					_listener.OnUserSliceInserted(parcel.Content);
				}
			}
			base.OnActivityResult(requestCode, resultCode, data);
		}

		public override bool OnBackPressed()
		{
			// Example: at /storage/emulated/0/DCIM/Camera the parent equals a root, so back
			// returns to the root listing; at /storage/emulated/0/DCIM/Camera/Sub it opens Camera.
			if (_adapter.CurrentPath != GalleryAdapter.RootPath)
			{
				string parent = Path.GetDirectoryName(_adapter.CurrentPath);
				if (parent != null && _adapter.RootPaths.Any(root => parent.Equals(root, StringComparison.OrdinalIgnoreCase)))
				{
					_adapter.FetchItems(GalleryAdapter.RootPath);
				}
				else if (parent != null && _adapter.CurrentPath == GalleryAdapter.AllImagesPath)
				{
					_adapter.FetchItems(GalleryAdapter.RootPath);
				}
				else if (parent != null && _adapter.CurrentPath == GalleryAdapter.AllVideosPath)
				{
					_adapter.FetchItems(GalleryAdapter.RootPath);
				}
				else if (parent != null)
				{
					_adapter.FetchItems(parent);
				}
				// Back is consumed whenever a folder is shown; only the root listing lets the key
				// fall through to the caller.
				return true;
			}
			return false;
		}

		/// <summary>
		/// One cell of the grid: a folder, a virtual All Videos or All Pictures entry, or a single
		/// media file, told apart by the flags set by the adapter.
		/// </summary>
		class GalleryItem : IComparable<GalleryItem>
		{
			string _name;

			public GalleryItem()
			{
			}

			public string Name
			{
				// Files have no name and return null, which CompareTo uses to place them after
				// every named folder.
				get
				{
					string name = null;
					if (Path == GalleryAdapter.AllVideosPath)
					{
						name = "All Videos";
					}
					else if (Path == GalleryAdapter.AllImagesPath)
					{
						name = "All Pictures";
					}
					else if (IsDirectory)
					{
						// The last path segment is cached in _name, so it is computed only once
						// per item.
						name = _name ?? (_name = Path.Substring(Path.LastIndexOf('/') + 1));
						// Only a Recordings folder under the app's own folder gets the longer
						// label; any other Recordings folder keeps its plain name.
						if (_name == "Recordings")
						{
							if (Path.Contains("Dravevik/Recordings"))
							{
								name = "Dravevik Recordings";
							}
						}
					}
					return name;
				}
			}

			public string Path { get; set; }

			public string ThumbnailPath { get; set; }

			public int ContentCount { get; set; }

			public bool IsDirectory { get; set; }

			public bool IsVideo { get; set; }

			public bool IsImage { get; set; }

			public GalleryType Type
			{
				get
				{
					// A file with neither flag still counts as an image; only IsDirectory and
					// IsVideo change the type.
					GalleryType type = GalleryType.Image;
					if (IsDirectory)
					{
						type = GalleryType.Directory;
					}
					else if (IsVideo)
					{
						type = GalleryType.Video;
					}
					return type;
				}
			}

			public DateTime CreatedAt { get; set; }

			/// <summary>
			/// Named folders come before items without a name. Files are left unordered among
			/// themselves, while named folders sort ordinally, so the sort is case-sensitive.
			/// </summary>
			public int CompareTo(GalleryItem item)
			{
				if (Name != null && item.Name != null)
				{
					return string.Compare(Name, item.Name, StringComparison.Ordinal);
				}
				// Example: a named folder against a file gives false.CompareTo(true), which is -1,
				// so the folder sorts first; two files give 0.
				return (Name == null).CompareTo(item.Name == null);
			}

			/// <summary>
			/// These values are returned as the adapter's view types, so they must stay within 0 to
			/// ViewTypeCount minus one.
			/// </summary>
			public enum GalleryType
			{
				Directory = 0,
				Image = 1,
				Video = 2
			}
		}

		class GalleryAdapter : BaseAdapter<GalleryItem>
		{
			/// <summary>
			/// Virtual paths that are not on disk; OnFetchItems handles them with dedicated
			/// branches, while every other path is scanned as a real folder.
			/// </summary>
			public const string RootPath = "dravevik://root";
			public const string AllVideosPath = "dravevik://videos";
			public const string AllImagesPath = "dravevik://images";
			/// <summary>
			/// Bounds handed to BitmapHelper.DecodeBitmap when decoding image thumbnails.
			/// </summary>
			const int ThumbnailWidth = 75;
			const int ThumbnailHeight = 75;
			readonly GalleryFragment _fragment;
			readonly List<GalleryItem> _items;
			readonly string[] _roots;
			/// <summary>
			/// The path whose listing may be shown; any fetch for a different path has its result
			/// dropped.
			/// </summary>
			string _currentPath = RootPath;
			GalleryItem _selectedItem;

			public GalleryAdapter(GalleryFragment fragment, string[] roots)
			{
				_fragment = fragment;
				_roots = roots;
				_items = new List<GalleryItem>();
			}

			public string CurrentPath
			{
				get
				{
					return _currentPath;
				}
			}

			public string[] RootPaths
			{
				get
				{
					return _roots;
				}
			}

			public override int Count
			{
				get
				{
					return _items.Count;
				}
			}

			public override int ViewTypeCount
			{
				get
				{
					// Three view types let the grid recycle folder cells only as folder cells,
					// which keeps the casts of view.Tag in the two Create methods valid.
					return 3;
				}
			}

			public override GalleryItem this[int position]
			{
				get
				{
					return _items[position];
				}
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public override int GetItemViewType(int position)
			{
				return (int)_items[position].Type;
			}

			public GalleryItem SelectedItem
			{
				get
				{
					return _selectedItem;
				}
				set
				{
					_selectedItem = value;
					// Redrawing the grid moves the selection overlay to the new item.
					NotifyDataSetChanged();
				}
			}

			/// <summary>
			/// The background scan lists the path it is given, and its listing is shown only while
			/// that path is still current. The continuation captures the caller's context, so this
			/// must be called from the UI thread.
			/// </summary>
			public void FetchItems(string path)
			{
				// The path is stored before the scan starts, so OnFetchItemsUpdate can tell
				// whether the user has moved on by the time the scan ends.
				_currentPath = path;
				Task.Factory
				    .StartNew(() => OnFetchItems(path))
				    .ContinueWith(task => OnFetchItemsUpdate(path, task), TaskScheduler.FromCurrentSynchronizationContext());
			}

			public void Reset()
			{
				// A null path matches no fetch, so a listing that is still in flight is dropped.
				_currentPath = null;
				_items.Clear();
				NotifyDataSetInvalidated();
			}

			/// <summary>
			/// Lists one real folder. With filesOnly it returns every matching file of the whole
			/// tree and no folders; otherwise it returns the direct subfolders and the matching
			/// files directly inside. A missing folder yields an empty list.
			/// </summary>
			List<GalleryItem> FindMedia(string path, bool filesOnly = false, string[] extensions = null)
			{
				if (extensions == null)
				{
					extensions = Constants.GalleryMediaExtensions;
				}
				var items = new List<GalleryItem>();
				string[] directories = null;
				string[] files = null;
				if (Directory.Exists(path))
				{
					if (filesOnly)
					{
						files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
						                 .Where(f => extensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase))).ToArray();
					}
					else
					{
						directories = Directory.EnumerateDirectories(path, "*", SearchOption.TopDirectoryOnly).ToArray();
						files = Directory.EnumerateFiles(path, "*.*", SearchOption.TopDirectoryOnly)
                                     .Where(f => extensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase))).ToArray();
                    }
				}
				if (directories != null)
				{
					for (int i = 0; i < directories.Length; i++)
					{
						var item = new GalleryItem();
						item.Path = directories[i];
						item.IsDirectory = true;
						// Each subfolder is walked twice, once for its first matching file, used
						// as the cover, and once for the count of matching files.
						item.ThumbnailPath = Directory.EnumerateFiles(item.Path, "*.*", SearchOption.AllDirectories)
						                              .FirstOrDefault(f => extensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
						item.ContentCount = Directory.EnumerateFiles(item.Path, "*.*", SearchOption.AllDirectories)
						                             .Count(f => extensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
						item.CreatedAt = new DirectoryInfo(item.Path).CreationTime;
						// Folders with no media anywhere beneath them, and hidden folders whose
						// name starts with a dot, are left out.
						if (item.ContentCount > 0 && !item.Name.StartsWith(".", StringComparison.OrdinalIgnoreCase))
						{
							items.Add(item);
						}
					}
				}
				// Loose files directly in the app's own folder are not listed there; only its
				// subfolders appear. All Videos (filesOnly) lists every file of the tree.
				if (files != null && (filesOnly || path != Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik")))
				{
					for (int i = 0; i < files.Length; i++)
					{
						var item = new GalleryItem();
						item.Path = files[i];
						// The video and image flags are tested separately against their own
						// extension lists, so a file may match either list, both, or neither.
						item.IsVideo = Constants.GalleryMediaVideoExtensions.Any(ext => item.Path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
						item.IsImage = Constants.GalleryMediaImageExtensions.Any(ext => item.Path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
						item.ThumbnailPath = item.Path;
						item.CreatedAt = new FileInfo(item.Path).CreationTime;
						items.Add(item);
					}
				}
				return items;
			}

			List<GalleryItem> OnFetchItems(string path)
			{
				Benchmark.Start("OnFetchItems: {0}", path);
				List<GalleryItem> items = new List<GalleryItem>();
				// This runs on a worker thread, so it builds its own list; _items is replaced in
				// OnFetchItemsUpdate, on the UI thread that the adapter is read from.
				switch (path)
				{
					// The root listing: an All Videos entry built from the totals of every root,
					// followed by the sorted folders and files found at the top of each root.
					case RootPath:
						int videosCount = 0;
						int imagesCount = 0;
						string recentVideo = null;
						string recentImage = null;
						for (int i = 0; i < _roots.Length; i++)
						{
							string root = _roots[i];
							if (Directory.Exists(root))
							{
								// Files with the hidden attribute are left out of the video count.
								videosCount += Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
								                        .Count(f => (new FileInfo(f).Attributes & FileAttributes.Hidden) == 0 && Constants.GalleryMediaVideoExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
								// Despite the name, this is the first match in enumeration order,
								// not the newest file. A later root that has no match keeps it.
								recentVideo = Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
								                       .FirstOrDefault(f => Constants.GalleryMediaVideoExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase))) ?? recentVideo;
								imagesCount += Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
								                        .Count(f => Constants.GalleryMediaImageExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
								recentImage = Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
								                       .FirstOrDefault(f => Constants.GalleryMediaImageExtensions.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase))) ?? recentImage;
							}
						}
						// The All Videos entry appears only when a video was found and is added
						// before the sorted items, so it always comes first.
						if (videosCount > 0)
						{
							items.Add(new GalleryItem() { Path = AllVideosPath, IsDirectory = true, ContentCount = videosCount, ThumbnailPath = recentVideo });
						}
						var discoveredItems = new List<GalleryItem>();
						for (int i = 0; i < _roots.Length; i++)
						{
							discoveredItems.AddRange(FindMedia(_roots[i]));
						}
						// Sorting the merged list interleaves the folders of all roots by name.
						discoveredItems.Sort();
						items.AddRange(discoveredItems);
						break;
					case AllVideosPath:
						for (int i = 0; i < _roots.Length; i++)
						{
							items.AddRange(FindMedia(_roots[i], true, Constants.GalleryMediaVideoExtensions));
						}
						// The flattened listings are ordered by creation time, oldest first.
						items.Sort((x, y) => x.CreatedAt.CompareTo(y.CreatedAt));
						break;
					case AllImagesPath:
						for (int i = 0; i < _roots.Length; i++)
						{
							items.AddRange(FindMedia(_roots[i], true, Constants.GalleryMediaImageExtensions));
						}
						items.Sort((x, y) => x.CreatedAt.CompareTo(y.CreatedAt));
						break;
					default:
						items.AddRange(FindMedia(path));
						// A real folder lists its named subfolders first, in ordinal order, with
						// its files after them.
						items.Sort();
						break;
				}
				Benchmark.Finish("OnFetchItems: {0}", path);
				return items;
			}

			void OnFetchItemsUpdate(string path, Task<List<GalleryItem>> task)
			{
				// A listing of a path left since, or of a failed scan, is not shown.
				if (path != _currentPath || task.IsFaulted)
				{
					return;
				}
				// The list is replaced, and the selection cleared, only here on the UI thread, so
				// the grid never reads _items while a worker changes it.
				_items.Clear();
				_items.AddRange(task.Result);
				_selectedItem = null;
				NotifyDataSetChanged();
				// The adapter is assigned to the grid again before it is redrawn.
				_fragment._gridView.Adapter = _fragment._adapter;
				_fragment._gridView.Invalidate();
			}

			public override View GetView(int position, View view, ViewGroup parent)
			{
				var item = this[position];
				// Image and video cells share one layout; only folders use the other layout.
				switch (item.Type)
				{
					case GalleryItem.GalleryType.Directory:
						view = CreateFolderView(item, view, parent);
						break;
					case GalleryItem.GalleryType.Image:
					case GalleryItem.GalleryType.Video:
						view = CreateItemView(item, view, parent);
						break;
				}
				return view;
			}

			View CreateFolderView(GalleryItem item, View view, ViewGroup parent)
			{
				FolderViewHolder viewHolder;
				if (view == null)
				{
					// A new cell is inflated and its child views stored in a holder only when the
					// grid has none to recycle.
					var inflater = (LayoutInflater)Android.App.Application.Context.GetSystemService(Context.LayoutInflaterService);
					view = inflater.Inflate(Resource.Layout.layout_cell_grid_directory, parent, false);
					viewHolder = new FolderViewHolder();
					viewHolder.BackgroundImageView = view.FindViewById<BackgroundImageView>(Resource.Id.background_image_view);
					viewHolder.BackgroundImageView.ThumbnailScale = 0.25f;
					viewHolder.PathTextView = view.FindViewById<TextView>(Resource.Id.path_text_view);
					viewHolder.CountTextView = view.FindViewById<TextView>(Resource.Id.count_text_view);
					viewHolder.BackgroundImageView.DefaultSource = new ColorDrawable(Color.Black);
					view.Tag = viewHolder;
				}
				else
				{
					viewHolder = (FolderViewHolder)view.Tag;
				}
				if (item.ThumbnailPath != null)
				{
					// Only the file name without extension is passed to the view's Path, so two
					// covers with the same name in different folders pass the same value.
					viewHolder.BackgroundImageView.Path = Path.GetFileNameWithoutExtension(item.ThumbnailPath);
					if (Constants.GalleryMediaVideoExtensions.Any(ext => item.ThumbnailPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
					{
						// The source is a delegate, so no bitmap is decoded here; decoding happens
						// only when BackgroundImageView calls it.
						viewHolder.BackgroundImageView.Source = () =>
						{
							// Folder covers use the larger MiniKind video thumbnail, while file
							// cells use MicroKind.
							return ThumbnailUtils.CreateVideoThumbnail(item.ThumbnailPath, ThumbnailKind.MiniKind);
						};
					}
					else
					{
						viewHolder.BackgroundImageView.Source = () =>
						{
							// Result blocks the calling thread until the decode task ends.
							return BitmapHelper.DecodeBitmap(item.ThumbnailPath, ThumbnailWidth, ThumbnailHeight).Result;
						};
					}
				}
				viewHolder.PathTextView.Text = item.Name;
				viewHolder.CountTextView.Text = item.ContentCount.ToString();
				return view;
			}

			View CreateItemView(GalleryItem item, View view, ViewGroup parent)
			{
				ItemViewHolder viewHolder;
				if (view == null)
				{
					var inflater = (LayoutInflater)Android.App.Application.Context.GetSystemService(Context.LayoutInflaterService);
					view = inflater.Inflate(Resource.Layout.layout_cell_grid_item, parent, false);
					viewHolder = new ItemViewHolder();
					viewHolder.BackgroundImageView = view.FindViewById<BackgroundImageView>(Resource.Id.background_image_view);
					viewHolder.TypeImageView = view.FindViewById<ImageView>(Resource.Id.type_image_view);
					viewHolder.OverlayLayout = view.FindViewById<RelativeLayout>(Resource.Id.overlay_layout);
					viewHolder.BackgroundImageView.DefaultSource = new ColorDrawable(Color.Black);
					viewHolder.BackgroundImageView.ThumbnailScale = 0.25f;
					view.Tag = viewHolder;
				}
				else
				{
					viewHolder = (ItemViewHolder)view.Tag;
				}
				if (item.ThumbnailPath != null)
				{
					viewHolder.BackgroundImageView.Path = Path.GetFileNameWithoutExtension(item.ThumbnailPath);
					if (item.Type == GalleryItem.GalleryType.Video)
					{
						viewHolder.BackgroundImageView.Source = () =>
						{
							return ThumbnailUtils.CreateVideoThumbnail(item.ThumbnailPath, ThumbnailKind.MicroKind);
						};
					}
					else
					{
						viewHolder.BackgroundImageView.Source = () =>
						{
							return BitmapHelper.DecodeBitmap(item.ThumbnailPath, ThumbnailWidth, ThumbnailHeight).Result;
						};
					}
				}
				viewHolder.TypeImageView.SetImageResource(item.IsVideo ? Resource.Drawable.player_play : Resource.Drawable.picture);
				// Recycled cells may still show the overlay from another item, so it is hidden
				// first and shown only for the selected item.
				viewHolder.OverlayLayout.Visibility = ViewStates.Invisible;
				if (SelectedItem == item)
				{
					viewHolder.OverlayLayout.Visibility = ViewStates.Visible;
				}
				return view;
			}

			/// <summary>
			/// Holders derive from Java.Lang.Object so they can be stored in View.Tag.
			/// </summary>
			class FolderViewHolder : Java.Lang.Object
			{
				public FolderViewHolder()
				{
				}

				public BackgroundImageView BackgroundImageView { get; set; }

				public TextView PathTextView { get; set; }

				public TextView CountTextView { get; set; }
			}

			class ItemViewHolder : Java.Lang.Object
			{
				public ItemViewHolder()
				{
				}

				public BackgroundImageView BackgroundImageView { get; set; }

				public ImageView TypeImageView { get; set; }

				public RelativeLayout OverlayLayout { get; set; }
			}
		}
	}
}
