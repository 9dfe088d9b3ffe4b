// Stand-in for Android.App: the application, activities, services, dialogs and the attributes
// the device reads to install an app. The device (Android.Device) drives their lifecycles.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    /// <summary>
    /// The app's process-wide context.
    /// </summary>
    public class Application : ContextWrapper
    {
        static Application __context;

        /// <summary>
        /// The handle and ownership are ignored here, whereas Xamarin.Android passes them on to tie
        /// the object to its Java peer.
        /// </summary>
        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        /// <summary>
        /// The running app's application object.
        /// </summary>
        public static Context Context
        {
            get { return __context; }
            internal set { __context = (Application)value; }
        }

        public override Context ApplicationContext
        {
            get { return this; }
        }

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }
    }

    public class ContextThemeWrapper : ContextWrapper
    {
    }

    /// <summary>
    /// One screen of the app. The device calls the lifecycle methods in Android's order.
    /// </summary>
    public class Activity : ContextThemeWrapper
    {
        internal Window _window;
        internal Menu _menu;
        internal Result _resultCode = Result.Canceled;
        internal Intent _resultData;
        internal bool _finishing;
        internal Android.Device.ActivityState _state;
        internal Activity _caller;
        internal int _requestCode = -1;
        internal Android.Support.V4.App.Fragment _callerFragment;
        string _title;

        public Activity()
        {
        }

        public Intent Intent { get; set; }

        public Window Window
        {
            get { return _window ?? (_window = new Window(this)); }
        }

        public virtual string Title
        {
            get { return _title; }
            // Setting the title only stores it here; Android also passes a new title to the window
            // to show.
            set { _title = value; }
        }

        public LayoutInflater LayoutInflater
        {
            // A new inflater on each read here, where Android returns the window's single
            // inflater.
            get { return new LayoutInflater(this); }
        }

        public virtual MenuInflater MenuInflater
        {
            // A new inflater on each read here, where Android's activity keeps and reuses one.
            get { return new MenuInflater(this); }
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnPostCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPostResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>
        /// Android's default: finish the activity.
        /// </summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnPrepareOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void SetContentView(int layoutResId)
        {
            Window.SetContentView(LayoutInflater.Inflate(layoutResId, null));
        }

        public virtual void SetContentView(View view)
        {
            Window.SetContentView(view);
        }

        public View FindViewById(int id)
        {
            return Window.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public void SetResult(Result resultCode)
        {
            _resultCode = resultCode;
            _resultData = null;
        }

        public void SetResult(Result resultCode, Intent data)
        {
            _resultCode = resultCode;
            _resultData = data;
        }

        public virtual void Finish()
        {
            Android.Device.Device.Current.FinishActivity(this);
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            Android.Device.Device.Current.StartActivity(this, intent, requestCode, null);
        }

        public override void StartActivity(Intent intent)
        {
            Android.Device.Device.Current.StartActivity(this, intent, -1, null);
        }

        public void RunOnUiThread(Action action)
        {
            var looper = Looper.MainLooper;
            if (looper.IsCurrentThread)
            {
                action();
            }
            else
            {
                looper.Post(action);
            }
        }

        public virtual void InvalidateOptionsMenu()
        {
            Android.Device.Device.Current.InvalidateOptionsMenu(this);
        }

        internal virtual void DispatchState(Android.Device.ActivityState state)
        {
        }

        internal virtual void DispatchCreateOptionsMenu(IMenu menu)
        {
        }

        internal virtual bool DispatchOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        internal void PerformCreate(Bundle state) { OnCreate(state); OnPostCreate(state); }
        internal void PerformStart() { OnStart(); }
        internal void PerformRestart() { OnRestart(); }
        internal void PerformResume() { OnResume(); OnPostResume(); }
        internal void PerformPause() { OnPause(); }
        internal void PerformStop() { OnStop(); }
        internal void PerformDestroy() { OnDestroy(); }
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) { OnActivityResult(requestCode, resultCode, data); }
    }

    /// <summary>
    /// A background component; the device creates it and hands its binder to clients.
    /// </summary>
    public class Service : ContextWrapper
    {
        public Service()
        {
        }

        public virtual void OnCreate()
        {
        }

        /// <summary>
        /// Returns null here, whereas in Xamarin.Android OnBind is abstract and every service must
        /// override it.
        /// </summary>
        public virtual IBinder OnBind(Intent intent)
        {
            return null;
        }

        public virtual bool OnUnbind(Intent intent)
        {
            return false;
        }

        public virtual void OnDestroy()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool AllowBackup { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public Type ParentActivity { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Process { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; private set; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataMimeType { get; set; }
    }
}
