/*
 * Lists the soundtracks from SoundtrackHelper, highlights the chosen one, and plays a preview of
 * it from the app's assets through a single MediaPlayer. Tapping a row selects it, tells the
 * listener, and starts or toggles playback. The current track, its row holder and its position are
 * shared between the tap, scroll and player handlers. The player is made in OnCreate, reset on
 * each pause and released in OnDestroy.
 */
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using Dravevik.Utils;
using Dravevik.Models.Creation;
using Dravevik.Views;

namespace Dravevik.Fragments.Creation.Customise
{
	public class SoundtrackFragment : BaseToolbarFragment
	{
		ListView _listView;
		SoundtrackAdapter _adapter;
		MediaPlayer _player;
		SoundtrackModel _soundtrack;
		/// <summary>
		/// The row holder of the track being played; the player's Prepared and Completion events
		/// are forwarded to its SoundPlayerView.
		/// </summary>
		SoundtrackAdapter.ViewHolder _soundtrackViewHolder;
		/// <summary>
		/// The list position of that row, checked on scroll to stop playback once the row leaves
		/// the screen.
		/// </summary>
		int _soundtrackPosition;

		public SoundtrackFragment() :
			base()
		{
		}

		#region Override Fragment implementation

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			_player = new MediaPlayer();
			_player.SetVolume(0.75f, 0.75f);
			_player.SetAudioStreamType(Android.Media.Stream.Music);
			// A new player and a null holder drop the events, so a handler can fire before any row
			// has been tapped.
			_player.Prepared += (sender, e) => 
			{
				if (_soundtrackViewHolder != null)
				{
					_soundtrackViewHolder.SoundPlayerView.OnPlayerPrepared(sender, e);
				}
			};
			_player.Completion += (sender, e) =>
			{
				if (_soundtrackViewHolder != null)
				{
					_soundtrackViewHolder.SoundPlayerView.OnPlayerCompleted(sender, e);
				}
			};
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			_adapter = new SoundtrackAdapter(this);
			// The list opens with Sequence.Soundtrack highlighted.
			_adapter.SelectedItem = Sequence.Soundtrack;
			_listView = (ListView)inflater.Inflate(Resource.Layout.fragment_customise_soundtrack, container, false);
			_listView.Adapter = _adapter;
			_listView.ItemClick += OnItemClick;
			_listView.Scroll += OnScroll;
			return _listView;
		}

		#endregion

		void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			SoundtrackModel model = _adapter[e.Position];
			// A row view without a holder only changes the selection and notifies the listener;
			// playback state stays as it was.
			var viewHolder = e.View.Tag as SoundtrackAdapter.ViewHolder;
			_adapter.SelectedItem = model;
			if (viewHolder != null)
			{
				// Tapping the current track again toggles play; a stopped player is prepared
				// again before it starts.
				if (_soundtrack == model)
				{
					if (_player.IsPlaying)
					{
						_player.Stop();
					}
					else
					{
						// A finished track is stopped first, because Prepare needs a stopped player.
						_player.Stop();
						_player.Prepare();
						_player.Start();
					}
				}
				else
				{
					if (_player.IsPlaying)
					{
						_player.Stop();
					}
					// Reset puts the player back to idle, which SetDataSource needs after an
					// earlier track.
					_player.Reset();
					_soundtrackViewHolder = viewHolder;
					_soundtrackPosition = e.Position;
					var afd = Activity.Assets.OpenFd(SoundtrackHelper.GetSoundtrackPath(model));
					_player.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.Length);
					// The descriptor is closed right after SetDataSource, before the synchronous
					// Prepare.
					afd.Close();
					_player.Prepare();
					_player.Start();
				}
				_soundtrack = model;
			}
			if (_listener != null)
			{
				_listener.OnSoundtrackSelected(model);
			}
		}

		void OnScroll(object sender, AbsListView.ScrollEventArgs e)
		{
			// Example: with FirstVisibleItem 3 and VisibleItemCount 5, rows 3 to 7 are on screen,
			// so playback of row 8 is stopped.
			if (_soundtrackPosition < e.FirstVisibleItem || _soundtrackPosition >= e.FirstVisibleItem + e.VisibleItemCount)
			{
				if (_soundtrackViewHolder != null && _player != null && _player.IsPlaying)
				{
					_player.Stop();
				}
			}
		}

		public override void OnPause()
		{
			base.OnPause();
			if (_player != null)
			{
				if (_player.IsPlaying)
				{
					_player.Stop();
				}
				// A reset leaves the player idle, so the track is forgotten and a later tap on it
				// sets its data source again.
				_player.Reset();
				_soundtrack = null;
			}
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			_soundtrack = null;
			_soundtrackViewHolder = null;
			if (_player != null)
			{
				if (_player.IsPlaying)
				{
					_player.Stop();
				}
				// Release frees the player's native resources; the field is nulled so the null
				// checks in OnPause and OnScroll skip it.
				_player.Release();
				_player = null;
			}
		}

		class SoundtrackAdapter : BaseAdapter<SoundtrackModel>
		{
			SoundtrackFragment _fragment;
			List<SoundtrackModel> _items;
			SoundtrackModel _selectedItem;

			public SoundtrackAdapter(SoundtrackFragment fragment)
			{
				_fragment = fragment;
				// The adapter reads SoundtrackHelper.Soundtracks directly rather than taking a
				// copy of it.
				_items = SoundtrackHelper.Soundtracks;
			}

			public override SoundtrackModel this[int position]
			{
				get
				{
					return _items[position];
				}
			}

			public override int Count
			{
				get
				{
					return _items.Count;
				}
			}

			public override long GetItemId(int position)
			{
				return position;
			}

			public SoundtrackModel SelectedItem
			{
				get
				{
					return _selectedItem;
				}
				set
				{
					_selectedItem = value;
					NotifyDataSetChanged();
				}
			}

			public override View GetView(int position, View convertView, ViewGroup parent)
			{
				ViewHolder viewHolder;
				SoundtrackModel model = this[position];
				if (convertView == null)
				{
					convertView = View.Inflate(parent.Context, Resource.Layout.layout_cell_list_soundtrack, null);
					viewHolder = new ViewHolder();
					viewHolder.SoundPlayerView = convertView.FindViewById<SoundPlayerView>(Resource.Id.soundPlayerView);
					viewHolder.NameTextView = convertView.FindViewById<TextView>(Resource.Id.nameTextView);
					convertView.Tag = viewHolder;
				}
				else
				{
					viewHolder = (ViewHolder)convertView.Tag;
				}
				viewHolder.SoundPlayerView.DefaultSource = _fragment.Resources.GetDrawable(Resource.Drawable.preview_soundtracks);
				viewHolder.NameTextView.Text = model.Name;
				// The normal text colour is set on every call, because a recycled row may still
				// carry the highlight of another track.
				viewHolder.NameTextView.SetTextColor(_fragment.Resources.GetColor(Resource.Color.listcell_text_color));
				if (SelectedItem == model)
				{
					viewHolder.NameTextView.SetTextColor(_fragment.Resources.GetColor(Resource.Color.listcell_text_color_highlighted));
				}
				return convertView;
			}

			/// <summary>
			/// Public, so the fragment can read a tapped row's holder from its view's Tag.
			/// </summary>
			public class ViewHolder : Java.Lang.Object
			{
				public ViewHolder()
				{
				}

				public SoundPlayerView SoundPlayerView { get; set; }

				public TextView NameTextView { get; set; }
			}
		}
	}
}
