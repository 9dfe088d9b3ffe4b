/*
 * Plays back the built video from the Dravevik folder on external storage, named by the dravevik's
 * SharedFilename, with a cached thumbnail and no autoplay. Publishing, from either the share
 * button or the PublishButton menu item, hands the dravevik to the hosting BaseCreateActivity's
 * OnDravevikPublished. Back deletes the file, asks the media scanner to rescan its path and
 * returns to CustomiseFragment, while OnPause stops any playing video.
 */
using System;
using System.IO;

using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;
using Dravevik.Activities;
using Android.Net;
using Dravevik.Widgets;
using Android.Util;
using Dravevik.Fragments.Creation;

namespace Dravevik.Fragments.Creation
{
    /// <summary>
    /// Shows the built video for the current dravevik and lets the user publish it, or go back to
    /// editing, which throws the built file away.
    /// </summary>
    public class PreviewFragment : BaseFragment
    {
        #region Variables

        VideoTextureView _previewVideoView;

        #endregion

        public PreviewFragment()
        {

        }

        #region Properties

        public override int Title
        {
            get { return Resource.String.Preview; }
        }

        #endregion

        #region View

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.CreationPreviewFragmentLayout, container, false);

            // Only logs whether the built file is there; the view is set up the same way in both
            // cases.
            if (File.Exists(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", _dravevik.SharedFilename)))
            {
                Console.WriteLine("Dravevik file exists.");
            }
            else
            {
                Console.WriteLine("Dravevik file does not exist.");
            }

            _previewVideoView = view.FindViewById<VideoTextureView>(Resource.Id.PreviewVideoView);

            // Same path as the existence checks and OnBackPressed; all three combine the external
            // storage root, the Dravevik folder and SharedFilename.
            _previewVideoView.Path = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", _dravevik.SharedFilename);
            
            // The thumbnail is taken from the cache, keyed by the dravevik id, and shown until
            // playback starts.
            _previewVideoView.ThumbnailPath = Global.Cache.FetchPath(Storage.Cache.PackageCreation, _dravevik.Id.ToString(), "thumbnail.png");
            // Controls stay visible, and playback waits for the user to start it.
            _previewVideoView.IsHidingControls = false;
            _previewVideoView.AutoPlay = false;

            CreateActivity activity = Activity as CreateActivity;

            // The share button is wired only inside a CreateActivity; under any other host it does
            // nothing.
            if (activity != null)
            {
                FrameLayout shareButton = view.FindViewById<FrameLayout>(Resource.Id.ShareButton);

                shareButton.Click += OnFacebookMessengerButtonClicked;
            }

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            if (File.Exists(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", _dravevik.SharedFilename)))
            {
                Console.WriteLine("Dravevik file exists.");
            }
            else
            {
                Console.WriteLine("Dravevik file does not exist.");
            }

            // Sends the dravevik id, word count and sentence on every resume, so returning to this
            // screen is tracked again.
            Global.Tracker.Track("Preview", new KeyValuePair<string, object>("Dravevik GUID", _dravevik.Id.ToString()), new KeyValuePair<string, object>("Number of Words", _sequence.Words.Count), new KeyValuePair<string, object>("Sentence", _sequence.Sentence));
        }

        private void OnFacebookMessengerButtonClicked(object sender, EventArgs e)
        {
            BaseCreateActivity activity = Activity as BaseCreateActivity;

            if (activity != null)
            {
                // Does nothing when the host is not a BaseCreateActivity.
                activity.OnDravevikPublished(_dravevik);
            }
        }

        #endregion

        #region Action Bar

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // Clearing first drops items left by the previous fragment, and then the Create and
            // CreationPreview menus are both inflated into the same menu.
            menu.Clear();

            inflater.Inflate(Resource.Menu.Create, menu);
            inflater.Inflate(Resource.Menu.CreationPreview, menu);

            base.OnCreateOptionsMenu(menu, inflater);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Resource.Id.PublishButton:
                    {
                        BaseCreateActivity activity = Activity as BaseCreateActivity;

                        if (activity != null)
                        {
                            activity.OnDravevikPublished(_dravevik);
                        }
                    }

                    // Returns true whether or not the host could publish, so the item is always
                    // treated as handled.
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        #endregion

        public override bool OnBackPressed()
        {
            string path = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", _dravevik.SharedFilename);

            File.Delete(path);

            // The scan broadcast for the now missing path lets the media store update its entry
            // for the deleted file.
            Activity.SendBroadcast(new Intent(Intent.ActionMediaScannerScanFile, Android.Net.Uri.FromFile(new Java.IO.File(path))));
            Navigate(new CustomiseFragment(), true);

            // Always true, since this fragment has already navigated away itself.
            return true;
        }

        public override void OnPause()
        {
            // Both objects are checked because the player may not exist yet, and only a video that
            // is playing is stopped.
            if (_previewVideoView.VideoView != null && _previewVideoView.MediaPlayer != null)
            {
                if (_previewVideoView.MediaPlayer.IsPlaying)
                {
                    _previewVideoView.MediaPlayer.Stop();
                }
            }

            base.OnPause();
        }
    }
}
