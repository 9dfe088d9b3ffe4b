using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Dravevik.Data;
using Dravevik.Media;
using Dravevik.Models.Creation;
using Dravevik.Net;

namespace Dravevik.Fragments.Trim
{
    /// <summary>
    /// Fragment that shows rendering progress.
    /// </summary>
    public class RenderFragment : BaseFragment
    {
        private Mixer _mixer;
        private TextView _stateTextView;

        /// <summary>
        /// Constructor.
        /// </summary>
        public RenderFragment()
        {
        }

        /// <summary>
        /// Called when the fragment is created.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _mixer = new Mixer();

            // Rendering starts as soon as the fragment is created, on a worker thread. A failure is
            // reported and ends the activity with no result.
            Task.Run(() => OnBuildSlice()).ContinueWith(task =>
            {
                Global.Tracker.ReportException(Tracker.Severity.Error, task.Exception);
                if (Activity != null)
                {
                    Activity.SetResult(Result.Canceled);
                    Activity.Finish();
                }
            }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Called when the fragment view is created.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.Screen_RenderClip, container, false);
            _stateTextView = view.FindViewById<TextView>(Resource.Id.LabelState);
            _stateTextView.SetText(Resource.String.trim_rendering);
            return view;
        }

        /// <summary>
        /// Called when the option menu is created.
        /// </summary>
        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            menu.Clear();
            base.OnCreateOptionsMenu(menu, inflater);
        }

        /// <summary>
        /// Renders the slice.
        /// </summary>
        private void OnBuildSlice()
        {
            // A short delay before rendering starts.
            Thread.Sleep(250);

            // A new id gives every render its own cache folder.
            _slice.Id = Guid.NewGuid().ToString();
            _slice.ThumbnailPath = Global.Cache.FetchPath(Storage.Cache.PackageCreation, _slice.Id, "thumbnail.png");

            string outputFile = Global.Cache.FetchPath(Storage.Cache.PackageCreation, _slice.Id, "output.mpg");
            int rotation = 0;

            if (_slice.Type == SliceModel.SliceType.UserVideo)
            {
                using (var retriever = new MediaMetadataRetriever())
                {
                    retriever.SetDataSource(_slice.LocalPath);
                    // Only videos carry rotation metadata; images keep rotation 0.
                    rotation = int.Parse(retriever.ExtractMetadata(MetadataKey.VideoRotation));
                }
            }

            string transpose = _mixer.RotationToTranspose(rotation);
            int width = _data.Width;
            int height = _data.Height;
            int x = _data.X;
            int y = _data.Y;
            var args = new List<string>();

            // A still image is looped so it can fill the three-second duration.
            if (_slice.Type == SliceModel.SliceType.UserImage)
            {
                args.Add("-loop");
                args.Add("1");
            }

            args.Add("-ss");
            // -ss and -t placed before -i seek the input: the clip starts at Offset and lasts 3
            // seconds. The invariant culture keeps a decimal point and no group separator.
            args.Add(_data.Offset.ToString("F4", CultureInfo.InvariantCulture));
            args.Add("-t");
            args.Add("3");
            args.Add("-i");
            args.Add(_slice.LocalPath);
            args.Add("-c:v");
            args.Add("mpeg2video");
            args.Add("-preset");
            args.Add("ultrafast");
            args.Add("-vf");
            // Scale first, then the optional transpose, then crop. For example, Scale 1 with a
            // 1920x1080 crop at 0:0 keeps the full frame.
            args.Add(string.Format(CultureInfo.InvariantCulture, "[in]scale=iw*{0:N2}:ih*{0:N2}{5},crop={1}:{2}:{3}:{4}[out]", _data.Scale, width, height, x, y, transpose));
            // Drops the audio and the metadata, so rotation is carried only by the transpose
            // filter.
            args.Add("-an");
            args.Add("-map_metadata");
            args.Add("-1");
            args.Add("-y");
            args.Add(outputFile);

            if (_mixer.Execute(args.ToArray()) != Mixer.SuccessResultCode)
            {
                throw new InvalidOperationException("FFmpeg could not render the slice.");
            }

            // From here on the slice points at the rendered file.
            _slice.LocalPath = outputFile;
            _slice.Type = SliceModel.SliceType.UserEditedVideo;

            // The thumbnail is taken from the first frame of the rendered output.
            _mixer.Execute("-ss", "0", "-i", outputFile, "-vframes", "1", "-y", _slice.ThumbnailPath);

            // The result goes back through the activity's own intent, on the UI thread, unless the
            // fragment has already left its activity.
            var activity = Activity;
            if (activity != null)
            {
                activity.RunOnUiThread(() =>
                {
                    var intent = activity.Intent;
                    intent.PutExtra(BundleSlice, new SliceParcel(_slice));
                    activity.SetResult(Result.Ok, intent);
                    activity.Finish();
                });
            }
        }
    }
}
