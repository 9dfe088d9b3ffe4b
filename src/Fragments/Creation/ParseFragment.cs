/*
 * Loading screen that turns the entered sentence into words with clips. A background task sends
 * the sequence to the API and picks a random font and soundtrack. Then, in parallel per word, it
 * merges extra fetched slices with the API's, caches resized thumbnails and auto-selects a slice,
 * then moves on to customisation. Back cancels the token source and returns to sentence entry. API
 * failures open a dialog whose retry starts a new ParseFragment and whose cancel acts like back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Dravevik.Models.Creation;
using Dravevik.Shared;
using Dravevik.Utils;

namespace Dravevik.Fragments.Creation
{
    public class ParseFragment : BaseFragment
    {
        private TextView _stateTextView;
        /// <summary>
        /// Created with each view. Its token gates the task start and the parallel loop, and Back
        /// cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public override int Title => Resource.String.parse_title;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.FragmentParse, container, false);

            // UI
            _stateTextView = view.FindViewById<TextView>(Resource.Id.parse_state);
            _stateTextView.SetText(Resource.String.parse_prepare_state);

            // Threads
            _cancellationTokenSource = new CancellationTokenSource();
            // The token stops the task only if it is cancelled before the task starts; after that,
            // cancellation reaches the work through the ParallelOptions below.
            Task.Run(() => OnParseSequence(), _cancellationTokenSource.Token);

            return view;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            menu.Clear();
            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override bool OnBackPressed()
        {
            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
            Navigate(new CreateFragment(), history: true);
            return true;
        }

        private async void OnParseSequence()
        {
            // Cache Management
            if (SizeHelper.ConvertToMB(Global.Cache.CurrentSize) > 10.0f)
            {
                // Clears the whole cache once it passes 10 MB, before new thumbnails are added.
                Global.Cache.Flush();
            }

            // Tracker
            Global.Tracker.Track("Start Loading Clips",
                new KeyValuePair<string, object>("Sentence", _sequence.Sentence)
            );

            try
            {
                // Parse Sentence into Sequence Model
                _sequence = await Global.API.ParseDravevikSentence(_sequence);
                // Random.Next excludes its upper bound, so indexes run from 0 to Count - 1. Both
                // picks land on the sequence object the API just returned.
                _sequence.Font = FontHelper.Fonts[new Random().Next(0, FontHelper.Fonts.Count)];
                _sequence.Soundtrack = SoundtrackHelper.Soundtracks[new Random().Next(0, SoundtrackHelper.Soundtracks.Count)];

                ParallelOptions options = new ParallelOptions();
                // Caps how many words are processed at once, and lets Back stop the loop, which
                // then throws OperationCanceledException.
                options.MaxDegreeOfParallelism = Constants.MaximumParallelThreadsParsingSentence;
                options.CancellationToken = _cancellationTokenSource.Token;

                Parallel.ForEach(_sequence.Words, options, (word, state, i) =>
                {
                    try
                    {
                        // Blocks this worker until the extra slices arrive. A failure surfaces as
                        // AggregateException and is handled below for this word only.
                        List<SliceModel> moreSlices = Global.GiphyAPI.FetchMoreSlices(word, 0).Result;
                        int totalSize = word.Slices.Count + moreSlices.Count;
                        List<SliceModel> slices = new List<SliceModel>();

                        // Interleaves the two lists: fetched slices on even steps and the API's on
                        // odd ones, with whichever list remains filling in once the other runs
                        // out. Example: API [A, B] and fetched [X, Y, Z] give a total of 5 and the
                        // order X, A, Y, B, Z. API [A, B, C] with fetched [X] give X, A, B, C.
                        for (int k = 0; k < totalSize; k++)
                        {
                            SliceModel nextSlice = null;
                            if (moreSlices.Count > 0)
                            {
                                if (word.Slices.Count == 0 || k % 2 == 0)
                                {
                                    nextSlice = moreSlices[0];
                                    moreSlices.Remove(nextSlice);
                                }
                            }
                            if (nextSlice == null && word.Slices.Count > 0)
                            {
                                nextSlice = word.Slices[0];
                                word.Slices.Remove(nextSlice);
                            }

                            if (nextSlice != null)
                            {
                                slices.Add(nextSlice);
                            }
                        }
                        word.Slices = slices;
                        // Thumbnails are cached for every slice of the word before the pick below.
                        slices.ForEach(OnProcessSlice);

                        // Auto Picking
                        word.SelectedSlice = slices[NumberHelper.Random(Math.Min(slices.Count, 5))];
                    }
                    catch (AggregateException e)
                    {
                        // A failure for one word shows the dialog but lets the other words
                        // continue, and nothing is shown once Back has cancelled.
                        if (!_cancellationTokenSource.IsCancellationRequested)
                        {
                            APIHelper.DisplayAPIExceptionDialog(Activity, e, OnAPIExceptionDialogRetry, OnAPIExceptionDialogCancel);
                        }
                    }
                });

                // clean up raw
                Global.Cache.Flush(new string[] { Storage.Cache.PackageGlobal, Storage.Cache.BundleRawThumbnails });

                // Tracker
                Global.Tracker.Track("Create Dravevik",
                    new KeyValuePair<string, object>("Number of Words", _sequence.Words.Count),
                    new KeyValuePair<string, object>("Sentence", _sequence.Sentence)
                );

                EnvironmentHelper.PrintMemoryUsage();

                // Navigation changes fragments, so it is posted to the UI thread from this
                // background task.
                Activity.RunOnUiThread(() =>
                {
                    Navigate(new CustomiseFragment());
                });
            }
            catch (AggregateException e)
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    APIHelper.DisplayAPIExceptionDialog(Activity, e, OnAPIExceptionDialogRetry, OnAPIExceptionDialogCancel);
                }
            }
            catch (APIException e)
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    APIHelper.DisplayAPIExceptionDialog(Activity, e, OnAPIExceptionDialogRetry, OnAPIExceptionDialogCancel);
                }
            }
            catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                // Back cancelled the loop and has already gone back to the sentence.
            }
        }

        private void OnProcessSlice(SliceModel slice)
        {
            // Only Giphy image and video slices have thumbnails fetched, and only when none is
            // cached yet; other types just log.
            if (slice.Type == SliceModel.SliceType.GiphyImage || slice.Type == SliceModel.SliceType.GiphyVideo)
            {
                if (!Global.Cache.Exists(new string[] { Storage.Cache.PackageGlobal, Storage.Cache.BundleThumbnails, slice.Id + ".png" }))
                {
                    Console.WriteLine("Fetching from {0}", slice.ThumbnailUrl);
                    using (HttpClient client = new HttpClient(new ModernHttpClient.NativeMessageHandler()))
                    {
                        var responseTask = client.GetStreamAsync(slice.ThumbnailUrl);
                        responseTask.Wait();
                        using (Stream stream = responseTask.Result)
                        {
                            Global.Cache.Store(stream, new string[] { Storage.Cache.PackageGlobal, Storage.Cache.BundleRawThumbnails, slice.Id + ".png" });
                        }
                    }
                    Console.WriteLine("Stored from {0}", slice.ThumbnailUrl);

                    // The raw download is decoded back into a bitmap, blocking on the helper's
                    // task.
                    Bitmap bitmap = BitmapHelper.DecodeBitmap(Global.Cache.FetchPath(new string[] { Storage.Cache.PackageGlobal, Storage.Cache.BundleRawThumbnails, slice.Id + ".png" }), 320, 180).Result;

                    // Checked again before writing, so a thumbnail file that exists by now is kept
                    // rather than overwritten.
                    if (!Global.Cache.Exists(new string[] { Storage.Cache.PackageGlobal, Storage.Cache.BundleThumbnails, slice.Id + ".png" }))
                    {
                        using (var str = new FileStream(Global.Cache.FetchPath(new string[] { Storage.Cache.PackageGlobal, Storage.Cache.BundleThumbnails, slice.Id + ".png" }), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                        {
                            bitmap.Compress(Bitmap.CompressFormat.Png, 100, str);
                        }
                    }
                    // Recycling frees the bitmap's pixel memory at once. The raw copy is then
                    // removed, leaving only the thumbnail.
                    bitmap.Recycle();

                    Global.Cache.Flush(new string[] { Storage.Cache.PackageGlobal, Storage.Cache.BundleRawThumbnails, slice.Id + ".png" });
                }
            }

            Console.WriteLine("Processed Slice");
        }

        private void OnAPIExceptionDialogRetry(object sender, EventArgs e)
        {
            Dialog dialog = (Dialog)sender;
            dialog.Dismiss();
            // Retrying builds a fresh ParseFragment, which reruns the whole parse with the
            // sequence this fragment holds.
            Navigate(new ParseFragment(), history: true);
        }

        private void OnAPIExceptionDialogCancel(object sender, EventArgs e)
        {
            Dialog dialog = (Dialog)sender;
            dialog.Dismiss();
            // Cancel reuses OnBackPressed: the token is cancelled and the screen returns to
            // sentence entry.
            OnBackPressed();
        }
    }
}
