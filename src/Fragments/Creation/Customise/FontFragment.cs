/*
 * Lists the fonts from FontHelper.Fonts, each drawn in its own typeface, and highlights the
 * sequence's current font in blue. The fragment builds a FontAdapter in OnCreateView and seeds it
 * with Sequence.Font, so Sequence must be set before the view is created. A tap moves the
 * highlight through the adapter's SelectedItem, which redraws the list, and then reports the font
 * to the toolbar listener if one is set.
 */
using System.Collections.Generic;

using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Dravevik.Models.Creation;
using Dravevik.Utils;
using Android.App;

namespace Dravevik.Fragments.Creation.Customise
{
    public class FontFragment : BaseToolbarFragment
    {
        class FontAdapter : BaseAdapter<FontModel>
        {
            #region Classes

            /// <summary>
            /// Caches the name view on the row's Tag so that recycled rows skip FindViewById.
            /// </summary>
            class ViewHolder : Java.Lang.Object
            {
                #region Properties

                public TextView NameTextView { get; set; }

                #endregion
            }

            #endregion

            #region Variables

            FontFragment _fragment;

            List<FontModel> _items;
            FontModel _selectedItem;

            #endregion

            #region Constructor

            public FontAdapter(FontFragment fragment)
            {
                _fragment = fragment;

                // Uses the list FontHelper.Fonts returns, and positions in the ListView index
                // straight into it.
                _items = FontHelper.Fonts;
            }

            #endregion

            #region Items

            public override FontModel this[int position]
            {
                get { return _items[position]; }
            }

            public override int Count
            {
                get { return _items.Count; }
            }

            /// <summary>
            /// Ids are just positions, so they stay valid only while the list order does.
            /// </summary>
            public override long GetItemId(int position)
            {
                return position;
            }

            public FontModel SelectedItem
            {
                get
                {
                    return _selectedItem;
                }
                set
                {
                    // Redraws every visible row, so the old highlight is cleared and the new one
                    // is shown.
                    _selectedItem = value;

                    NotifyDataSetChanged();
                }
            }

            #endregion

            #region View

            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                ViewHolder viewHolder;
                FontModel item = this[position];

                if (convertView == null)
                {
                    convertView = View.Inflate(parent.Context, Resource.Layout.CreationCustomiseFontItem, null);

                    viewHolder = new ViewHolder();
                    viewHolder.NameTextView = convertView.FindViewById<TextView>(Resource.Id.NameTextView);

                    convertView.Tag = viewHolder;
                }
                else
                {
                    viewHolder = (ViewHolder)convertView.Tag;
                }

                // Typeface, text and colour are set on every call because a recycled row still
                // carries the values of the font it showed before.
                viewHolder.NameTextView.SetTypeface(FontHelper.GetFontTypeface(item), TypefaceStyle.Normal);
                viewHolder.NameTextView.Text = item.Name;
                viewHolder.NameTextView.SetTextColor(_fragment.Resources.GetColor(Resource.Color.Gray));

                // The comparison uses ==, so a font is highlighted only when it compares equal to
                // the entry taken from FontHelper.Fonts.
                if (SelectedItem == item)
                {
                    viewHolder.NameTextView.SetTextColor(_fragment.Resources.GetColor(Resource.Color.Blue));
                }

                return convertView;
            }

            #endregion
        }

        private ListView _listView;
        
        private FontAdapter _adapter;

        public FontFragment()
        {

        }

        #region View

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            _adapter = new FontAdapter(this);
            _adapter.SelectedItem = Sequence.Font;

            _listView = (ListView)inflater.Inflate(Resource.Layout.CreationCustomiseFontListView, container, false);
            _listView.Adapter = _adapter;
            _listView.ItemClick += OnItemClick;

            return _listView;
        }

        private void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The highlight moves before the listener is told, and with no listener set the choice
            // only changes the list.
            FontModel item = _adapter[e.Position];

            _adapter.SelectedItem = item;

            if (_listener != null)
            {
                _listener.OnFontSelected(item);
            }
        }

        #endregion
    }
}
