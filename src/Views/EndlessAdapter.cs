using Android.Widget;
using Android.Views;
using Android.Graphics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;

namespace Dravevik.Views
{
	public abstract class EndlessAdapter<T> : BaseAdapter<T>, AbsListView.IOnScrollListener
	{
		public class EndlessAdapterEventArgs<U> : EventArgs
		{
			public EndlessAdapterEventArgs() {}
			public List<U> Items { get; set; }
		}

		public delegate void EndlessAdapterEventHandler(object sender, EndlessAdapterEventArgs<T> e);
		public event EndlessAdapterEventHandler Refreshed;
		public event EndlessAdapterEventHandler FetchedMore;

		public enum Type 
		{
			Item,
			Loading,
			Empty,
			Finished
		}

		protected List<T> _content;

		private bool _fetching;
		private bool _refreshing;
		private bool _available = true;

		protected EndlessAdapter()
		{
			_content = new List<T>();
		}

		public override T this[int position]
		{
			get { return _content[position]; }
		}

		// Makes room for fetching indicator
		public override int Count
		{
			get
			{
				// One extra row holds the loading or finished indicator while more items can be
				// fetched.
				return _content.Count + (IsMoreAvailable ? 1 : 0); 
			}
		}

		public int ContentCount
		{
			get { return _content.Count; }
		}

		public override int ViewTypeCount
		{
			get	{ return 4;	}
		}

		public int FetchLimit
		{
			get { return 5; }
		}

		public bool IsMoreAvailable
		{
			get { return _available; }
			protected set {_available = value;}
		}

		public bool IsFetching
		{
			get { return _fetching; }
		}
		
		public bool IsRefreshing
		{
			get { return _refreshing; }
		}

		public void Refresh()
		{
			_available = true;
			_refreshing = true;
			FetchMore();
		}

		public void FetchMore()
		{
			// If there is no more items to get, return
			if (!IsMoreAvailable || IsFetching)
				return;

			// Indicate that fetching is in progress.
			_fetching = true;

			Task.Run(() =>
			{
				// Notify the user that it will be fetching more.
				((App)Android.App.Application.Context.ApplicationContext).Activity.RunOnUiThread(() =>
				{
					// Wrap it in a runnable to get it to load immediately
					NotifyDataSetChanged();
				});

				// The caller of the endless adapter will handle the fetching code.
				List<T> result;
				try
				{
					result = OnFetchMore().Result;
				}
				catch (Exception e)
				{
					// A failed fetch is reported and frees the adapter, so the next scroll fetches again.
					Global.Tracker.ReportException(Net.Tracker.Severity.Warning, e);
					((App)Android.App.Application.Context.ApplicationContext).Activity.RunOnUiThread(() =>
					{
						_fetching = false;
					});
					return;
				}

				((App)Android.App.Application.Context.ApplicationContext).Activity.RunOnUiThread(() =>
				{
					// Read before the flags are cleared so the right event fires below.
					bool refresh = IsRefreshing;

					_fetching = false;
					_refreshing = false;

					// If fetch limit is not satisfied, there is no more items, so no more fetching is available.
					if (result.Count < FetchLimit)
					{
						_available = false;
					}

					// Content is cleared only now, so the old rows stay visible until the new ones
					// arrive.
					if (refresh)
						_content.Clear();

					// Add the list of result to the internal content adapter
					_content.AddRange(result);

					NotifyDataSetChanged();

					if (refresh)
					{
						if (Refreshed != null)
							Refreshed(this, new EndlessAdapterEventArgs<T>()
							{
								Items = result
							});
					}
					else
					{
						if (FetchedMore != null)
							FetchedMore(this, new EndlessAdapterEventArgs<T>()
							{
								Items = result
							});
					}
				});
			});
		}

		// To be overwritten by inherited modules.
		protected virtual Task<List<T>> OnFetchMore() {
			return null;
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		public override int GetItemViewType(int position)
		{
			Type type = Type.Item;

			// Return the loading indicator view
			if (position == _content.Count)
				type = IsMoreAvailable ? Type.Loading : Type.Finished;
			
			return (int)type;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			switch ((Type)GetItemViewType(position))
			{
				case Type.Item:
					convertView = CreateItemView(_content[position], position, convertView, parent);
					break;
				case Type.Loading:
					convertView = CreateLoadingView(convertView, parent);
					break;
				case Type.Empty:
					convertView = CreateEmptyView(convertView, parent);
					break;
				case Type.Finished:
					convertView = CreateFinishedView(convertView, parent);
					break;
			}

			return convertView;
		}

		protected virtual View CreateItemView(T item, int position, View view, ViewGroup container)
		{
			view = new TextView(container.Context);
			((TextView)view).Text = "Item";
			return view;
		}

		protected virtual View CreateLoadingView(View view, ViewGroup container)
		{
			return view ?? View.Inflate(container.Context, Resource.Layout.EndlessLoading, null);
		}

		protected virtual View CreateEmptyView(View view, ViewGroup container)
		{
			view = new TextView(container.Context);
			((TextView)view).Text = "Empty";
			return view;
		}

		protected virtual View CreateFinishedView(View view, ViewGroup container)
		{
			view = new TextView(container.Context);
			((TextView)view).Text = "Finished";
			return view;
		}

		public virtual void OnScroll (AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
		{
			// Starts fetching once the visible window gets within two rows of the end.
			if(!IsFetching && visibleItemCount + firstVisibleItem + 2 >= totalItemCount)
			{
				FetchMore();
			}
		}

		public void OnScrollStateChanged (AbsListView view, ScrollState scrollState)
		{}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (disposing)
			{
				_content.Clear();
				_content = null;
			}
		}
	}
}
