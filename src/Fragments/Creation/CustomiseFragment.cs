/*
 * Customises each word of the sequence that base.OnCreate restored. One pager shows the sentence's
 * words. A second pager, inside a drawer, hosts toolbar pages that report font and soundtrack
 * choices back through IEditorDrawerListener. Both adapters and the drawer hold the same sequence,
 * so choices change the model that Navigate later passes on. A trim activity launched from the
 * toolbar returns a user slice, which replaces earlier user slices of the word currently shown.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.View;
using Android.Views;
using Android.Widget;
using Dravevik.Activities;
using Dravevik.Data;
using Dravevik.Fragments.Creation.Customise;
using Dravevik.Models.Creation;
using Dravevik.Views;
using Dravevik.Widgets;

namespace Dravevik.Fragments.Creation
{
    public class CustomiseFragment : BaseFragment, IEditorDrawerListener
    {
        /// <summary>
        /// Bundle key for the index of the word page shown. OnSaveInstanceState saves it and
        /// OnViewStateRestored reads it back.
        /// </summary>
        private const string BundleCurrentWord = "current_word";
        private SentencePagerAdapter _sentencePagerAdapter;
        private ViewPager _sentenceViewPager;
        private EditorToolbarAdapter _drawerAdapter;
        private ViewPager _drawerViewPager;
        private EditorDrawer _drawer;

        public override int Title => Resource.String.select_clips;

        public override void OnCreate(Bundle savedInstanceState)
        {
            // Init
            base.OnCreate(savedInstanceState);
            // Built after base.OnCreate because _sequence is only loaded from arguments or saved
            // state there, and before that the field is null.
            _sentencePagerAdapter = new SentencePagerAdapter(ChildFragmentManager, _sequence);
            _drawerAdapter = new EditorToolbarAdapter(this, _sequence);
            _drawerAdapter.SetToolbarFragmentListener(this);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.FragmentCustomise, container, false);

            // Init UI
            _sentenceViewPager = view.FindViewById<ViewPager>(Resource.Id.customise_window);
            _sentenceViewPager.Adapter = _sentencePagerAdapter;
            _sentenceViewPager.PageMargin = 0;
            // Keeps three word pages on each side of the current one alive, so nearby words are
            // not rebuilt on every swipe.
            _sentenceViewPager.OffscreenPageLimit = 3;

            _drawerViewPager = view.FindViewById<ViewPager>(Resource.Id.customise_drawer_panel);
            _drawerViewPager.Adapter = _drawerAdapter;
            _drawerViewPager.OffscreenPageLimit = 1;

            EditorToolbar toolbar = view.FindViewById<EditorToolbar>(Resource.Id.customise_drawer_toolbar);
            toolbar.ViewPager = _drawerViewPager;
            toolbar.ItemClick += OnEditorDrawerClicked;

            _drawer = view.FindViewById<EditorDrawer>(Resource.Id.customise_drawer);
            _drawer.Sequence = _sequence;
            _drawer.ViewPager = _drawerViewPager;
            _drawer.Toolbar = toolbar;

            return view;
        }

        /// <summary>
        /// The saved page index is applied here rather than in OnCreate because the sentence pager
        /// only exists once OnCreateView has run.
        /// </summary>
        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);

            // Restore State
            if (savedInstanceState != null)
            {
                _sentenceViewPager.CurrentItem = savedInstanceState.GetInt(BundleCurrentWord);
            }
        }

        private void OnEditorDrawerClicked(object sender, System.EventArgs e)
        {
            LinearLayout item = sender as LinearLayout;
            if (item != null)
            {
                // The toolbar item's Tag holds its position. Only position 0, which launches
                // TrimSliceActivity, is handled, and other items do nothing here.
                int position = (int)item.Tag;
                switch (position)
                {
                    case 0:
                        Intent intent = new Intent(Activity, typeof(TrimSliceActivity));
                        // The request code ties this launch to the check in OnActivityResult.
                        StartActivityForResult(intent, TrimSliceActivity.RequestTrimSlice);
                        break;
                }
            }
        }

        public override void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
            // Only an OK result for the trim request is used. A cancelled trim, or a result
            // without a slice parcel, leaves the word and the drawer unchanged.
            if (requestCode == TrimSliceActivity.RequestTrimSlice && resultCode == (int)Result.Ok)
            {
                SliceParcel slice = data.GetParcelableExtra(TrimSliceActivity.BundleSlice) as SliceParcel;
                if (slice != null)
                {
                    OnUserSliceInserted(slice.Content);
                    _drawer.Close();
                }
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutInt(BundleCurrentWord, _sentenceViewPager.CurrentItem);
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// Stores the font on the shared sequence and has the adapter refresh the word pages' font;
        /// a soundtrack, by contrast, is only stored.
        /// </summary>
        public void OnFontSelected(Models.Creation.FontModel font)
        {
            _sequence.Font = font;
            _sentencePagerAdapter.UpdateSentenceFont();
        }

        public void OnSoundtrackSelected(Models.Creation.SoundtrackModel soundtrack)
        {
            _sequence.Soundtrack = soundtrack;
        }

        /// <summary>
        /// Acts on the word whose page is shown, and an index outside the word list is ignored.
        /// Example: slices [Giphy A, UserImage U, Giphy B] become [new, Giphy A, Giphy B].
        /// </summary>
        public void OnUserSliceInserted(SliceModel slice)
        {
            int currentItem = _sentenceViewPager.CurrentItem;
            if (currentItem >= 0 && currentItem < _sequence.Words.Count)
            {
                WordModel word = _sequence.Words[currentItem];

                // Clean up previous user slices
                word.Slices.RemoveAll(s => s.Type == SliceModel.SliceType.UserImage || s.Type == SliceModel.SliceType.UserVideo);

                word.Slices.Insert(0, slice);
                _sentencePagerAdapter.UpdateUserSlice(word, slice);
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            menu.Clear();
            inflater.Inflate(Resource.Menu.CustomiseMenu, menu);
            inflater.Inflate(Resource.Menu.DefaultMenu, menu);
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.MenuPreview:
                    Navigate(new RenderFragment(), history: false);
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public override bool OnBackPressed()
        {
            // With the drawer open and a toolbar page present, that page gets back first, and if
            // it doesn't consume it the drawer closes. Either way back is consumed and the screen
            // stays.
            if (_drawer.IsOpen)
            {
                BaseToolbarFragment currentDrawer = (BaseToolbarFragment)_drawerAdapter.GetItem(_drawerViewPager.CurrentItem);
                if (currentDrawer != null)
                {
                    if (!currentDrawer.OnBackPressed())
                    {
                        _drawer.Close();
                    }
                    return true;
                }
            }
            // Otherwise returns to sentence entry. The sequence travels in the arguments, so
            // CreateFragment shows this sequence's sentence rather than a fresh one.
            Navigate(new CreateFragment(), history: true);
            return true;
        }
    }
}
