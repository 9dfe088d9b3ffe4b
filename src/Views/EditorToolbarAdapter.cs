/*
 * Serves the editor's toolbar tabs to a view pager from a fixed table of four tabs, each with a
 * title, icon, active icon and toolbar fragment. Tabs without a fragment stay in the table for the
 * toolbar but are left out of the pager. Methods that take a toolbar position read the full table,
 * while the pager overrides read the filtered one. Each fragment receives the adapter's current
 * sequence and listener when it is handed out.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Dravevik.Fragments.Creation.Customise;
using Dravevik.Models.Creation;
using String = Java.Lang.String;
using Fragment = Android.Support.V4.App.Fragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace Dravevik.Views
{
	public class EditorToolbarAdapter : FragmentStatePagerAdapter
	{
		/// <summary>
		/// The fragment instances are created once with the adapter and handed out again on every
		/// request, not built per page.
		/// </summary>
		private readonly EditorToolbarItem[] _items = new[]
		{
		    new EditorToolbarItem(Resource.String.editor_skin, Resource.Drawable.editor_2_skin, Resource.Drawable.editor_2_skin_active, null),
			new EditorToolbarItem(Resource.String.editor_background, Resource.Drawable.editor_3_backgrounds, Resource.Drawable.editor_3_backgrounds_active, new GalleryFragment()),
			new EditorToolbarItem(Resource.String.editor_font, Resource.Drawable.editor_1_fonts, Resource.Drawable.editor_1_fonts_active, new FontFragment()),
			new EditorToolbarItem(Resource.String.editor_soundtrack, Resource.Drawable.editor_4_soundtracks, Resource.Drawable.editor_4_soundtracks_active, new SoundtrackFragment()),
		};

		/// <summary>
		/// Holds pager pages only: with the skin tab dropped, pager page 0 is the background tab,
		/// which is toolbar position 1.
		/// </summary>
		private readonly EditorToolbarItem[] _views;
		private Dictionary<int, string> _tags = new Dictionary<int, string>();
		private IEditorDrawerListener _listener;

		/// <summary>
		/// The parent's child fragment manager is used, so the pages live inside that fragment.
		/// </summary>
		public EditorToolbarAdapter(Fragment fragment, SequenceModel sequence) : base(fragment.ChildFragmentManager)
		{
			Sequence = sequence;
			FragmentManager = fragment.ChildFragmentManager;

			// From the list of tabs, only return the toolbars with fragments
			_views = _items.Where(s => s.Fragment != null).ToArray();
		}

		private class EditorToolbarItem
		{
			public EditorToolbarItem(int title, int icon, int activeIcon, BaseToolbarFragment fragment)
			{
				Title = title;
				Icon = icon;
			    ActiveIcon = activeIcon;
				Fragment = fragment;
			}

			public int Title { get; private set; }
			public int Icon { get; private set; }
            public int ActiveIcon { get; private set; }
            public BaseToolbarFragment Fragment { get; private set; }
		}

		public SequenceModel Sequence { get; set; }
		public FragmentManager FragmentManager { get; private set; }

		public override int Count
		{
			get { return _views.Length; }
		}

		public int ToolbarCount
		{
			get { return _items.Length;}
		}

		public int GetTitle(int position)
		{
			return _items[position].Title;
		}

		public int GetIcon(int position)
		{
			return _items[position].Icon;
		}

	    public int GetActiveIcon(int position)
	    {
	        return _items[position].ActiveIcon;
	    }

        /// <summary>
        /// Indexes the full table, so position 0 returns null for the skin tab; a fragment that is
        /// found gets the sequence and listener, as in GetItem.
        /// </summary>
        public Fragment GetFragment(int position)
		{
			var fragment = _items[position].Fragment;

			if (fragment != null)
			{
				fragment.Sequence = Sequence;
				fragment.SetToolbarFragmentListener(_listener);
			}

			return fragment;
		}

		public BaseToolbarFragment GetToolbarFragment(int position)
		{
			return _items[position].Fragment;
		}

		public override Object InstantiateItem(View container, int position)
		{
			var item = base.InstantiateItem(container, position);

			var fragment = item as Fragment;
			if (fragment != null) _tags[position] = fragment.Tag;

			return item;
		}

		/// <summary>
		/// Reporting every page as gone makes the pager rebuild all pages on each data change, so
		/// the sequence and listener get pushed to them again.
		/// </summary>
		public override int GetItemPosition(Object @object)
		{
			return PositionNone;
		}

		public override Fragment GetItem(int position)
		{
			var fragment = _views[position].Fragment;

			if (fragment != null)
			{
				fragment.Sequence = Sequence;
				fragment.SetToolbarFragmentListener(_listener);
			}

			return fragment;
		}

		public override ICharSequence GetPageTitleFormatted(int position)
		{
			return new String(Application.Context.Resources.GetString(_views[position].Title));
		}

		/// <summary>
		/// Only fragments handed out by GetItem or GetFragment after this call receive the
		/// listener, so it should be set before the pager asks for pages.
		/// </summary>
		public void SetToolbarFragmentListener(IEditorDrawerListener listener)
		{
			_listener = listener;
		}
	}
}
