/*
 * Shows a sequence's words as full-width pager pages, one card fragment per word. Each page gets
 * the whole sequence in a parcel plus its word index, and reads its word back from that parcel.
 * The card lists the word's slices in a scrolling list, and the list's current position is written
 * back as the word's selected slice. The outer adapter reaches the live cards through the fragment
 * manager, either to push a new user slice to one word or to refresh the font on all of them.
 */
using Android.App;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Android.OS;
using Android.Views.Animations;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Dravevik.Data;
using Dravevik.Models.Creation;
using Dravevik.Utils;
using Dravevik.Widgets;
using Math = System.Math;
using Fragment = Android.Support.V4.App.Fragment;
using FragmentManager = Android.Support.V4.App.FragmentManager;

namespace Dravevik.Views
{
	public class SentencePagerAdapter : FragmentStatePagerAdapter
	{
		public class SentenceWordFragment : Fragment, WordListView.IOnPositionListener
		{
			public const string BundleSequence = "sequence";
			public const string BundleSequencePosition = "sequence_position";

			private SequenceModel _sequence;
			private WordModel _word;
			private WordListView _listView;
			private View _headerMask;
			private View _footerMask;
			private TextView _wordTextView;
			private WordClipsPagerAdapter _adapter;
			private bool _masksVisible = true;

			public WordModel Word { get { return _word; } }

			public override void OnCreate(Bundle savedInstanceState) 
			{
				base.OnCreate(savedInstanceState);
				Bundle bundle = Arguments;
				if (bundle != null)
				{
					SequenceParcel parcel = (SequenceParcel)bundle.GetParcelable(BundleSequence);
					int position = bundle.GetInt(BundleSequencePosition);
					if (parcel != null)
					{
						_sequence = parcel.Content;
						_word = _sequence.Words[position];
					}
				}

				_adapter = new WordClipsPagerAdapter(this, _word);
			}

			public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
			{
				View root = inflater.Inflate(Resource.Layout.SentenceCard, container, false);

				_headerMask = root.FindViewById(Resource.Id.sentence_card_top_mask);
				_footerMask = root.FindViewById(Resource.Id.sentence_card_bottom_mask);
				_listView = root.FindViewById<WordListView>(Resource.Id.sentence_card_list);
				_listView.Adapter = _adapter;
				_listView.CurrentPosition = 0;
				_listView.Scroll += OnScroll;
				_listView.ScrollStateChanged += OnScrollStateChanged;
				_listView.SetOnPositionListener(this);

				// Makes sure the selected slice is in the list before positioning, appending it at
				// the end when it is absent.
				if (_word.Slices.IndexOf(_word.SelectedSlice) == -1)
					_word.Slices.Add(_word.SelectedSlice);

				// List positions are slice indices shifted by one, so a selected slice at index 2
				// is shown at position 3.
				_listView.CurrentPosition = _word.Slices.IndexOf(_word.SelectedSlice) + 1;

				_wordTextView = root.FindViewById<TextView>(Resource.Id.sentence_card_word);
				_wordTextView.Text = _word.Text;
				// Refits the text on every layout change, so the size follows the list's current
				// width.
				_wordTextView.LayoutChange += (sender, e) =>
				{
					UpdateWordFont();
				};

				return root;
			}

			public void UpdateWordFont()
			{
				// Convert the system pixel scale so that sizing will abide by a 1024px wide canvas
				float ratio = 1024f / _listView.Width;

				// With a helper factor of 0.5 the size is 64px on the 1024 canvas; on a 512px wide
				// list the ratio is 2, so 32px is set.
				float fontSize = 128f * FontHelper.GetFontSize(_word.Text);

				_wordTextView.SetTypeface(FontHelper.GetFontTypeface(_sequence.Font), TypefaceStyle.Normal);
				_wordTextView.SetTextSize(ComplexUnitType.Px, fontSize / ratio);
			}

			public void UpdateUserSlice(SliceModel slice)
			{
				_adapter.UpdateUserSlice(slice);
				// Position 1 is the first slice position, given the one-place shift set up in
				// OnCreateView.
				_listView.ScrollToItem(1, 250);
			}

			public void OnScroll(object sender, AbsListView.ScrollEventArgs e)
			{
				_adapter.OnScroll(e.View, e.FirstVisibleItem, e.FirstVisibleItem, e.TotalItemCount);
			}

			public void OnScrollStateChanged(object sender, AbsListView.ScrollStateChangedEventArgs e)
			{
				// Masks fade back in each time scrolling stops, while the flag lets the fade-out
				// start only once per scroll even if the state changes several times; FillAfter
				// keeps the final alpha.
				if (e.ScrollState == ScrollState.Idle) 
				{
					Animation showAnimation = new AlphaAnimation(0f, 1f);
					showAnimation.Duration = 500;
					showAnimation.FillAfter = true;
					_masksVisible = true;
					_headerMask.StartAnimation (showAnimation);
					_footerMask.StartAnimation (showAnimation);
				} else if (_masksVisible) {
					Animation hideAnimation = new AlphaAnimation (1f, 0f);
					hideAnimation.Duration = 500;
					hideAnimation.FillAfter = true;
					_masksVisible = false;
					_headerMask.StartAnimation (hideAnimation);
					_footerMask.StartAnimation (hideAnimation);
				}
			}

			/// <summary>
			/// Stores the slice at the list's new position as the word's selected slice, which
			/// OnCreateView uses to place the list.
			/// </summary>
			public void OnCurrentPositionChanged(int position, SliceModel slice)
			{
				_word.SelectedSlice = slice;
			}

			public override void OnDestroyView()
			{
				// Each OnCreateView subscribes again, so removing the handlers here keeps the old
				// list from calling into this fragment.
				_listView.Scroll -= OnScroll;
				_listView.ScrollStateChanged -= OnScrollStateChanged;
				base.OnDestroyView();
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);

				if (disposing)
				{
					_adapter.Dispose();
					_headerMask.Dispose();
					_footerMask.Dispose();
					
					_sequence = null;
					_word = null;
				}
			}
		}

		private const float HorizontalPageWidth = 1f;
		
		private readonly FragmentManager _manager;
		private readonly SequenceModel _sequence;

		public SentencePagerAdapter(FragmentManager manager, SequenceModel sequence) : base(manager)
        {
            _manager = manager;     // Bug in mono for android makes it so that we need to create our own reference to the fragment manager
            _sequence = sequence;
        }

		public override int Count
		{
			get { return _sequence.Words.Count; }
		}

		/// <summary>
		/// A width of 1 makes every page fill the whole pager.
		/// </summary>
		public override float GetPageWidth(int position)
		{
			return HorizontalPageWidth;
		}

		/// <summary>
		/// A new card and a new parcel of the whole sequence are made for each request; only the
		/// index tells the cards apart.
		/// </summary>
		public override Fragment GetItem(int position)
		{
			Bundle bundle = new Bundle();
			bundle.PutParcelable(SentenceWordFragment.BundleSequence, new SequenceParcel(_sequence));
			bundle.PutInt(SentenceWordFragment.BundleSequencePosition, position);

			Fragment fragment = new SentenceWordFragment();
			fragment.Arguments = bundle;
			return fragment;
		}

		public override void DestroyItem(View container, int position, Object @object)
		{
			base.DestroyItem(container, position, @object);

			// After the base class removes the fragment, its view is also taken out of the
			// container.
			View view = ((Fragment)@object).View;
			((ViewGroup)container).RemoveView(view);

			view = null;
		}

		public void UpdateUserSlice(WordModel word, SliceModel slice)
		{
			// Only cards the fragment manager still holds are reached, and the word is matched by
			// reference.
			for (int i = 0; i < _manager.Fragments.Count; i++)
			{
				SentenceWordFragment fragment = _manager.Fragments[i] as SentenceWordFragment;
				if (fragment != null && fragment.Word == word)
					fragment.UpdateUserSlice(slice);
			}
		}

		public void UpdateSentenceFont()
		{
			for (int i = 0; i < _manager.Fragments.Count; i++)
			{
				SentenceWordFragment fragment = _manager.Fragments[i] as SentenceWordFragment;
				if (fragment != null)
					fragment.UpdateWordFont();
			}
		}
	}
}
