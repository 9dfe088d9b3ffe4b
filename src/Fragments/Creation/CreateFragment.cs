/*
 * Sentence entry screen. Every text change is trimmed, measured against the length limits and
 * stored on the sequence. A counter, a progress bar and an overflow notice show the result, and
 * the Next item is enabled only for a valid length. Next in the menu or on the keyboard moves on
 * to parsing, and back with a non-empty sentence asks before finishing the activity. A view intent
 * with the app's scheme can prefill the sentence once.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Dravevik.Fragments.Creation
{
    public class CreateFragment : BaseFragment
    {
        private EditText _sentenceEditText;
        private TextView _characterCountTextView;
        private TextView _characterOverflowTextView;
        private ProgressBar _characterProgressBar;
        private IMenuItem _nextMenuItem;

        /// <summary>
        /// Resolved color ints for the counter: the first for lengths within the limit, the second
        /// once the text exceeds it.
        /// </summary>
        private int _characterCountColor;
        private int _characterCountNegativeColor;

        public override int Title => Resource.String.create_yours;

        /// <summary>
        /// A new sequence with a fresh Id is made before base.OnCreate, which replaces it when
        /// saved state or arguments carry one, as when CustomiseFragment navigates back here.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            // Create Model
            _sequence = new Dravevik.Models.Creation.SequenceModel();
            _sequence.Id = Guid.NewGuid();

            base.OnCreate(savedInstanceState);

            // Init
            _characterCountColor = Resources.GetColor(Resource.Color.dravevik_yellow);
            _characterCountNegativeColor = Resources.GetColor(Resource.Color.dravevik_red);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.FragmentCreate, container, false);

            // Init UI
            _characterCountTextView = view.FindViewById<TextView>(Resource.Id.create_character_count);
            _characterOverflowTextView = view.FindViewById<TextView>(Resource.Id.create_character_overflow);
            _characterProgressBar = view.FindViewById<ProgressBar>(Resource.Id.create_character_progress);
            _sentenceEditText = view.FindViewById<EditText>(Resource.Id.create_sentence);
            // Turning off horizontal scrolling and lifting the line cap lets a long sentence wrap
            // over as many lines as it needs.
            _sentenceEditText.SetHorizontallyScrolling(false);
            _sentenceEditText.SetMaxLines(int.MaxValue);
            _sentenceEditText.Text = _sequence.Sentence;

            _sentenceEditText.TextChanged += OnSentenceTextChanged;
            _sentenceEditText.EditorAction += OnSentenceEditorAction;

            return view;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Cleared first, so items inflated earlier do not pile up.
            menu.Clear();

            inflater.Inflate(Resource.Menu.CreateMenu, menu);
            inflater.Inflate(Resource.Menu.DefaultMenu, menu);
            _nextMenuItem = menu.FindItem(Resource.Id.MenuNext);
            // Starts disabled, and the VerifySentence call at the end sets the real state now that
            // the item exists; earlier calls found it null.
            _nextMenuItem.SetEnabled(false);

            base.OnCreateOptionsMenu(menu, inflater);

            VerifySentence(_sentenceEditText.Text.Trim());
        }

        public override void OnResume()
        {
            base.OnResume();

            // Keeps the keyboard up and resizes the window around it while this screen is shown;
            // OnPause reverses both.
            Activity.Window.SetSoftInputMode(SoftInput.StateAlwaysVisible | SoftInput.AdjustResize);
            _sentenceEditText.RequestFocus();

            InputMethodManager imm = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
            imm.ShowSoftInput(_sentenceEditText, ShowFlags.Forced);

            // Detect intent
            if (Activity.Intent.Action == Intent.ActionView && Activity.Intent.Scheme == Constants.SchemeHostname)
            {
                var uri = Activity.Intent.Data;
                var sentence = uri.GetQueryParameter("s") ?? "";
                // The link is applied once, so a later resume keeps the user's edits.
                Activity.Intent.Action = null;

                // Setting the text raises TextChanged, which verifies the trimmed text. The
                // explicit call below runs after it, so the untrimmed value is what stays in the
                // sequence.
                _sentenceEditText.Text = sentence;
                // The parameter is passed untrimmed here, unlike the text-changed path, and a URI
                // without "s" gives an empty sentence.
                VerifySentence(sentence);
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.MenuNext:
                    // Moves to parsing with history false, and the current sequence, sentence
                    // included, goes along in the arguments.
                    Navigate(new ParseFragment(), history: false);
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        private void OnSentenceEditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == ImeAction.Next)
            {
                e.Handled = true;
                Navigate(new ParseFragment(), history: false);
            }
        }

        /// <summary>
        /// Runs on each keystroke, so the counter and the Next state follow the trimmed text.
        /// </summary>
        private void OnSentenceTextChanged(object sender, TextChangedEventArgs e)
        {
            string text = e.Text.ToString().Trim();
            if (text != null)
            {
                VerifySentence(text);
            }
        }

        public override bool OnBackPressed()
        {
            // A non-empty sentence shows the confirm dialog and returns true, so back is consumed.
            // An empty one returns false and lets the host handle back.
            if (_sequence.Sentence.Length > 0)
            {
                using (AlertDialog.Builder builder = new AlertDialog.Builder(Activity))
                {
                    builder.SetTitle(Resource.String.create_action_cancel_warning_title);
                    builder.SetMessage(Resource.String.create_action_cancel_warning_desc);
                    builder.SetPositiveButton(Resource.String.create_action_cancel_positive_btn, OnCancelDialogPositiveButtonClicked);
                    builder.SetNegativeButton(Resource.String.create_action_cancel_negative_btn, OnCancelDialogNegativeButtonClicked);
                    var dialog = builder.Create();
                    dialog.Show();
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Example with a maximum of 140: 150 characters give left = -10 and the counter shows
        /// 150/140 in the negative color. Progress is 100 * 150 / 140 = 107 by integer division,
        /// the overflow notice shows, and Next is disabled. With 50 characters progress is 35, and
        /// Next is enabled only if 50 reaches the minimum. The text is stored on the sequence
        /// whether valid or not.
        /// </summary>
        private void VerifySentence(string text)
        {
            // Text Count
            int left = Constants.SentenceMaximumLength - text.Length;
            _characterCountTextView.Text = string.Format("{0}/{1}", text.Length, Constants.SentenceMaximumLength);
            _characterProgressBar.Progress = 100 * text.Length / Constants.SentenceMaximumLength;

            if (left >= 0)
            {
                _characterCountTextView.SetTextColor(new Color(_characterCountColor));
                _characterOverflowTextView.Visibility = ViewStates.Gone;

                // The menu item is null until OnCreateOptionsMenu runs, so early calls only update
                // the counter views.
                if (_nextMenuItem != null)
                {
                    if (text.Length >= Constants.SentenceMinimumLength)
                    {
                        _nextMenuItem.SetEnabled(true);
                    }
                    else
                    {
                        _nextMenuItem.SetEnabled(false);
                    }
                }
            }
            else
            {
                _characterCountTextView.SetTextColor(new Color(_characterCountNegativeColor));
                if (_nextMenuItem != null)
                {
                    _nextMenuItem.SetEnabled(false);
                }
                _characterOverflowTextView.Visibility = ViewStates.Visible;
            }

            _sequence.Sentence = text;
        }

        private void OnCancelDialogPositiveButtonClicked(object sender, DialogClickEventArgs e)
        {
            // Confirming leaves the creation flow by finishing the whole activity, not just this
            // fragment.
            Activity.Finish();
        }

        private void OnCancelDialogNegativeButtonClicked(object sender, DialogClickEventArgs e)
        {
            Dialog dialog = (Dialog)sender;
            dialog.Dismiss();
        }

        public override void OnPause()
        {
            // Restores a hidden keyboard and no resizing, so the next screen doesn't inherit the
            // settings from OnResume.
            Activity.Window.SetSoftInputMode(SoftInput.StateAlwaysHidden | SoftInput.AdjustNothing);

            // Dismiss Keyboard
            var imm = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
            imm.HideSoftInputFromWindow(_sentenceEditText.WindowToken, 0);
            base.OnPause();
        }
    }
}
