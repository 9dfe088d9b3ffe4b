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
        FirstUser = 1,
        Ok = -1
    }

    /// <summary>
    /// The app's process-wide context.
    /// </summary>
    public class Application : ContextWrapper
    {
        static Application __context;

        public Application()
        {
        }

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

        public virtual void OnLowMemory()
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

        public Activity(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public Intent Intent { get; set; }

        public Application Application
        {
            get { return (Application)Package.Application; }
        }

        public Window Window
        {
            get { return _window ?? (_window = new Window(this)); }
        }

        public bool IsFinishing
        {
            get { return _finishing; }
        }

        public bool IsDestroyed
        {
            get { return _state == Android.Device.ActivityState.Destroyed; }
        }

        public virtual string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public void SetTitle(int titleId)
        {
            Title = Resources.GetString(titleId);
        }

        public LayoutInflater LayoutInflater
        {
            get { return new LayoutInflater(this); }
        }

        public virtual MenuInflater MenuInflater
        {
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

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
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

        internal virtual bool DispatchActivityResult(int requestCode, Result resultCode, Intent data)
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

        public Service(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public Application Application
        {
            get { return (Application)Package.Application; }
        }

        public virtual void OnCreate()
        {
        }

        public virtual IBinder OnBind(Intent intent)
        {
            return null;
        }

        public virtual bool OnUnbind(Intent intent)
        {
            return false;
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }

        public void StopSelf()
        {
            Android.Device.Device.Current.StopService(this);
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1,
        RedeliverIntent = 3
    }

    [Flags]
    public enum StartCommandFlags
    {
        None = 0,
        Redelivery = 1,
        Retry = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool AllowBackup { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool Debuggable { get; set; }
        public bool LargeHeap { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public string Name { get; set; }
        public Type ParentActivity { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public bool NoHistory { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Process { get; set; }
        public bool Exported { get; set; }
        public bool Enabled { get; set; }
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
        public string DataHost { get; set; }
        public string DataPath { get; set; }
        public string DataPathPrefix { get; set; }
        public string DataMimeType { get; set; }
        public string Label { get; set; }
        public int Priority { get; set; }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }
}
