/*
 * Runs the video build in a bound CreationService and shows its progress. Once the view state is
 * restored, StartService binds through the application context. OnServiceConnected then either
 * sends the sequence with a build request or, when a build was already started before recreation,
 * asks for the current state. Replies arrive on IncomingHandler, which updates the state text,
 * moves on to PreviewFragment with the built dravevik, or shows an error dialog that leads back to
 * CustomiseFragment. The _working flag is kept in the saved state, and _bound makes sure the
 * service is unbound at most once.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using Dravevik.Fragments.Creation;
using Dravevik.Models;
using Dravevik.Services;
using Dravevik.Shared;
using Dravevik.Utils;

namespace Dravevik.Fragments.Creation
{
    public class RenderFragment : BaseFragment, IServiceConnection
    {
        #region Messages

        /// <summary>
        /// Receives the service's replies; it holds the fragment directly and checks IsAdded before
        /// touching it.
        /// </summary>
        private class IncomingHandler : Handler
        {
            #region Variables
            RenderFragment _fragment;
            #endregion

            #region Constructor

            public IncomingHandler(RenderFragment fragment)
            {
                _fragment = fragment;
            }

            #endregion

            #region Handling

            public override void HandleMessage(Message msg)
            {
                // A reply that reaches a detached fragment is dropped, and the binding is released
                // so the service does not stay bound to a fragment that is gone.
                if (_fragment == null || !_fragment.IsAdded)
                {
                    if (_fragment != null)
                    {
                        _fragment.ShutdownService();
                    }

                    return;
                }

                Console.WriteLine("OnHandleMessage: {0} {1} {2}", msg.What, _fragment, _fragment.IsAdded);

                Bundle data = msg.Data;

                switch (msg.What)
                {
                    case MessageCurrentState:
                        {
                            string body = null;
                            // The state arrives as a string name and is parsed back into the
                            // service's enum.
                            CreationService.State state = EnumHelper.Parse<CreationService.State>(data.GetString("state"));

                            switch (state)
                            {
                                case CreationService.State.DownloadingFont:
                                    {
                                        body = _fragment.Resources.GetString(Resource.String.LoadingFont);
                                    }

                                    break;

                                case CreationService.State.DownloadingSoundtrack:
                                    {
                                        body = _fragment.Resources.GetString(Resource.String.LoadingSoundtrack);
                                    }

                                    break;

                                case CreationService.State.DownloadingWord:
                                case CreationService.State.BuildingWord:
                                    {
                                        // state_slice counts words from zero, so with state_slice
                                        // 2 and four words the string is formatted with 3 and 4.
                                        int slice = data.GetInt("state_slice") + 1;

                                        int resID = Resource.String.LoadingWord;

                                        // Downloading and building a word share the counting, and
                                        // only the string resource differs.
                                        if (state == CreationService.State.BuildingWord)
                                        {
                                            resID = Resource.String.BuildingWord;
                                        }

                                        body = string.Format(_fragment.Resources.GetString(resID), slice, _fragment._sequence.Words.Count);
                                    }

                                    break;

                                case CreationService.State.BuildingDravevik:
                                    {
                                        body = _fragment.Resources.GetString(Resource.String.BuildingDravevik);
                                    }

                                    break;

                                case CreationService.State.BuildingDravevikThumbnail:
                                    {
                                        body = _fragment.Resources.GetString(Resource.String.BuildingThumbnail);
                                    }

                                    break;
                            }

                            // States not listed above leave body null, so the text keeps its last
                            // value.
                            if (body != null && _fragment != null && _fragment.IsAdded)
                            {
                                _fragment.Activity.RunOnUiThread(() =>
                                {
                                    _fragment._stateTextView.SetText(body, TextView.BufferType.Normal);
                                });
                            }
                        }

                        break;

                    case MessageBuiltDravevik:
                        {
                            // The class loader must be set before reading the parcelable, or the
                            // bundle cannot recreate DravevikParcel.
                            data.SetClassLoader(new Data.DravevikParcel().Class.ClassLoader);

                            var parcel = (Data.DravevikParcel) data.GetParcelable("dravevik");

                            Console.WriteLine("MessageBuiltDravevik");

                            // A missing parcel is ignored, and the screen stays on its last state.
                            if (parcel != null)
                            {
                                Console.WriteLine("MessageBuiltDravevik->Parcel");

                                if (_fragment != null && _fragment.IsAdded)
                                {
                                    _fragment._dravevik = parcel.Content;
                                    // Clears the working flag so that a saved state no longer
                                    // marks a build as in progress, and releases the finished
                                    // service.
                                    _fragment._working = false;
                                    _fragment.ShutdownService();

                                    _fragment.Activity.RunOnUiThread(() =>
                                    {
                                        _fragment.Navigate(new PreviewFragment (), true);
                                    });
                                }
                            }
                        }

                        break;

                        
                    case MessageAssemblyWordFailure:
                        {
                            if (_fragment != null && _fragment.IsAdded)
                            {
                                // The null-conditional id lets a failure be tracked even when no
                                // dravevik has been built yet, and the Failure value tells word
                                // failures apart from whole-build ones.
                                Global.Tracker.Track("Failed to Build Dravevik", new KeyValuePair<string, object>("Dravevik GUID", (_fragment._dravevik?.Id ?? Guid.Empty).ToString()), new KeyValuePair<string, object>("Number of Words", _fragment._sequence.Words.Count), new KeyValuePair<string, object>("Sentence", _fragment._sequence.Sentence), new KeyValuePair<string, object>("Failure", "Word"));

                                // Dismissing this dialog goes through the handler's own button
                                // callback, which unbinds and returns to CustomiseFragment.
                                EnvironmentHelper.DisplayDialog(Resource.Drawable.IconWarning, Resource.String.UploadSingleWordFailure, OnErrorDialogPositiveButtonClicked);
                            }
                        }

                        break;

                    case MessageAssemblyDravevikFailure:
                        {
                            if (_fragment != null && _fragment.IsAdded)
                            {
                                Global.Tracker.Track("Failed to Build Dravevik", new KeyValuePair<string, object>("Dravevik GUID", (_fragment._dravevik?.Id ?? Guid.Empty).ToString()), new KeyValuePair<string, object>("Number of Words", _fragment._sequence.Words.Count), new KeyValuePair<string, object>("Sentence", _fragment._sequence.Sentence), new KeyValuePair<string, object>("Failure", "Dravevik"));

                                EnvironmentHelper.DisplayDialog(Resource.Drawable.IconWarning, Resource.String.AssemblyDravevikFailure, OnErrorDialogPositiveButtonClicked);
                            }
                        }

                        break;

                    default:
                        {
                            // Unknown codes go to the base Handler.
                            base.HandleMessage(msg);
                        }

                        break;
                }
            }

            /// <summary>
            /// Unlike the fragment's version, this one also unbinds, since the service may still be
            /// bound when a build fails.
            /// </summary>
            private void OnErrorDialogPositiveButtonClicked(object sender, EventArgs e)
            {
                ((Dialog)sender).Dismiss();

                if (_fragment != null && _fragment.IsAdded)
                {
                    _fragment.ShutdownService();
                    _fragment.Activity.RunOnUiThread(() =>
                    {
                        _fragment.Navigate(new CustomiseFragment(), true);
                    });
                }
            }

            #endregion
        }

        #endregion

        #region Constants

        /// <summary>
        /// Bundle key that carries _working across fragment recreation.
        /// </summary>
        private const string BundleRenderStarted = "render_started";

        /// <summary>
        /// What codes exchanged with the service: 1, 2 and 9 are sent from here, and 10 to 21 are
        /// replies handled by IncomingHandler.
        /// </summary>
        private const int MessageRequestCurrentState = 1;
        private const int MessageBuildDravevik = 2;
        private const int MessageBuildDravevikStop = 9;
        private const int MessageCurrentState = 10;
        private const int MessageBuiltDravevik = 11;
        private const int MessageAssemblyWordFailure = 20;
        private const int MessageAssemblyDravevikFailure = 21;
        
        #endregion

        #region Variables

        /// <summary>
        /// Built from the binder in OnServiceConnected and null until the service first connects,
        /// which OnBackPressed checks.
        /// </summary>
        Messenger _outgoingMessenger;
        /// <summary>
        /// Passed as ReplyTo on every request so that the service can answer.
        /// </summary>
        Messenger _incomingMessenger;

        /// <summary>
        /// True from connection until ShutdownService or OnServiceDisconnected, guarding against
        /// unbinding twice.
        /// </summary>
        bool _bound;
        /// <summary>
        /// Set once a build request has been sent, and cleared when the built dravevik is
        /// delivered.
        /// </summary>
        bool _working;

        ProgressBar _progressBar;
        TextView _stateTextView;

        #endregion

        #region Constructor

        public RenderFragment()
        {

        }

        #endregion

        #region Properties

        public override int Title
        {
            get { return Resource.String.Render; }
        }

        #endregion

        #region View

        /// <summary>
        /// Only inflates and finds views; the service is started later, in OnViewStateRestored.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Forces a managed collection and logs memory use before the render screen is
            // inflated.
            System.GC.Collect();

            EnvironmentHelper.PrintMemoryUsage();

            View view = inflater.Inflate(Resource.Layout.CreationRenderFragmentLayout, container, false);

            _progressBar = view.FindViewById<ProgressBar>(Resource.Id.ProgressBar);
            _stateTextView = view.FindViewById<TextView>(Resource.Id.StateTextView);

            return view;
        }

        /// <summary>
        /// Binding starts here rather than in OnCreateView, so that _working is restored first and
        /// _stateTextView, set in OnCreateView, already exists when StartService writes to it.
        /// </summary>
        public override void OnViewStateRestored(Bundle savedInstanceState)
        {
            base.OnViewStateRestored(savedInstanceState);

            if (savedInstanceState != null)
            {
                // The saved working flag is read back, so OnServiceConnected asks a running
                // build for its state instead of starting a new one.
                _working = savedInstanceState.GetBoolean(BundleRenderStarted, false);
            }

            StartService();
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            // Written on every save so a recreated fragment knows whether a build was already
            // requested.
            outState.PutBoolean(BundleRenderStarted, _working);

            base.OnSaveInstanceState(outState);
        }

        #endregion

        #region Action Bar

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // The render screen shows no menu items.
            menu.Clear();

            base.OnCreateOptionsMenu(menu, inflater);
        }

        #endregion

        #region Service

        /// <summary>
        /// Runs once binding succeeds, and the messengers are rebuilt on each connection.
        /// </summary>
        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            Console.WriteLine("OnServiceConnected");

            _outgoingMessenger = new Messenger(service);
            _incomingMessenger = new Messenger(new IncomingHandler(this));
            
            _bound = true;

            if (!_working)
            {
                Bundle data = new Bundle();

                // The sequence travels as a parcel under BundleSequence alongside the build
                // request.
                data.PutParcelable(BundleSequence, new Data.SequenceParcel(_sequence));

                Message msg = Message.Obtain(null, MessageBuildDravevik);

                msg.ReplyTo = _incomingMessenger;
                msg.Data = data;

                _outgoingMessenger.Send(msg);

                // Set after sending, so a later reconnection or a restored state asks for progress
                // instead of starting a second build.
                _working = true;
            }
            else
            {
                // After recreation only a state request is sent, and its ReplyTo is the new
                // handler, so progress resumes on the new fragment.
                Message msg = Message.Obtain(null, MessageRequestCurrentState);

                msg.ReplyTo = _incomingMessenger;

                _outgoingMessenger.Send(msg);
            }
        }

        /// <summary>
        /// Called when the bound service is lost, and the dialog sends the user back to
        /// CustomiseFragment.
        /// </summary>
        public void OnServiceDisconnected(ComponentName name)
        {
            Console.WriteLine("OnServiceDisconnected");

            _bound = false;

            EnvironmentHelper.DisplayDialog(Resource.Drawable.IconWarning, Resource.String.BuildingServiceDisconnected, OnErrorDialogPositiveButtonClicked);
        }

        /// <summary>
        /// Asks a connected service to stop building before unbinding, then returns to
        /// CustomiseFragment; without a messenger there is nothing to stop.
        /// </summary>
        public override bool OnBackPressed()
        {
            if (_outgoingMessenger != null)
            {
                Message msg = Message.Obtain(null, MessageBuildDravevikStop);

                msg.ReplyTo = _incomingMessenger;

                _outgoingMessenger.Send(msg);
            }

            // Unbinding comes after the stop message, so the message goes out while the service is
            // still bound.
            ShutdownService();

            Navigate(new CustomiseFragment(), true);

            return true;
        }

        /// <summary>
        /// Used for the disconnect dialog; _bound is already false by then, so this only dismisses
        /// and navigates.
        /// </summary>
        protected void OnErrorDialogPositiveButtonClicked(object sender, EventArgs e)
        {
            ((Dialog)sender).Dismiss();

            Activity.RunOnUiThread(() =>
            {
                Navigate(new CustomiseFragment(), true);
            });
        }

        private void StartService()
        {
            _stateTextView.SetText(Resource.String.StartingService);

            Intent intent = new Intent(Activity, typeof(CreationService));

            // AutoCreate creates the service if it is not running, and binding on the application
            // context keeps the binding apart from the activity's lifetime.
            Activity.ApplicationContext.BindService(intent, this, Bind.AutoCreate);
        }

        /// <summary>
        /// Unbinds at most once, through the application context, which is there even when the
        /// fragment is no longer added.
        /// </summary>
        private void ShutdownService()
        {
            Console.WriteLine("ShutdownService");

            if (_bound)
            {
                Application.Context.UnbindService(this);

                _bound = false;
            }
        }
        
        #endregion

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
