// The stand-in device: installs app assemblies like APKs, runs the main looper on its UI thread,
// starts activities and services in Android's lifecycle order, shows dialogs, and prints the
// screen as text. Its command methods are what a person does on the phone; tests call them too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Device
{
    /// <summary>
    /// A phone: one folder holds its data (data/PACKAGE/...) and its sdcard.
    /// </summary>
    public sealed partial class Device : IDisposable
    {
        public const int ScreenWidth = 1080;
        public const int ScreenHeight = 1920;
        public const float ScreenDensity = 3f;

        static Device __current;

        readonly List<InstalledPackage> _packages = new List<InstalledPackage>();
        readonly List<Activity> _stack = new List<Activity>();
        readonly List<Dialog> _dialogs = new List<Dialog>();
        readonly List<string> _notes = new List<string>();
        readonly Thread _uiThread;
        readonly TextWriter _log;

        /// <summary>
        /// Makes the device on a folder and starts its UI thread.
        /// </summary>
        public Device(string folder, TextWriter log = null)
        {
            Folder = Path.GetFullPath(folder);
            SdcardPath = Path.Combine(Folder, "sdcard");
            Directory.CreateDirectory(SdcardPath);
            _log = log ?? Console.Out;
            __current = this;
            Application.Context = null;
            SharedPreferences.CloseAll();
            using (var ready = new ManualResetEventSlim())
            {
                _uiThread = new Thread(() =>
                {
                    Looper.PrepareMainLooper();
                    ready.Set();
                    Looper.Loop();
                });
                _uiThread.Name = "main";
                _uiThread.IsBackground = true;
                _uiThread.Start();
                ready.Wait();
            }
        }

        public static Device Current
        {
            get { return __current; }
        }

        public string Folder { get; private set; }
        public string SdcardPath { get; private set; }

        /// <summary>
        /// The device's Android ID, made from its folder.
        /// </summary>
        public string AndroidId
        {
            // The ID here is fixed by the folder path: it is the first 8 bytes of a SHA-256 of
            // that path, written as 16 lower-case hex digits. On Android the value is not derived
            // from any path.
            get { return BitConverter.ToString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Folder)), 0, 8).Replace("-", string.Empty).ToLowerInvariant(); }
        }
        public System.Exception Crash { get; private set; }

        internal void Log(string message)
        {
            lock (_log)
            {
                _log.WriteLine("[device] " + message);
                _log.Flush();
            }
        }

        /// <summary>
        /// An uncaught exception on the UI thread ends the app, as on Android.
        /// </summary>
        internal static void ReportCrash(System.Exception e)
        {
            // Unlike on Android, no process ends here. Only the activity stack and the dialogs are
            // cleared. Each package's Application object, the static context and the open
            // preferences stay, so a later Launch reuses the Application without calling OnCreate
            // again.
            var device = __current;
            if (device != null)
            {
                device.Crash = e;
                device.Log("FATAL EXCEPTION: main\n" + e);
                device._stack.Clear();
                device._dialogs.Clear();
            }
        }

        /// <summary>
        /// Installs an app assembly with the Resources, Assets and Properties beside it.
        /// </summary>
        public InstalledPackage Install(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            var package = new InstalledPackage(assembly, Folder);
            _packages.Add(package);
            return package;
        }

        public InstalledPackage FindPackage(string name)
        {
            return _packages.FirstOrDefault(p => p.Name == name);
        }

        InstalledPackage PackageOf(Type type)
        {
            return _packages.First(p => p.Assembly == type.Assembly);
        }

        /// <summary>
        /// The preferences of an installed app, to set before it starts.
        /// </summary>
        public ISharedPreferences Preferences(string packageName)
        {
            return SharedPreferences.Open(FindPackage(packageName).PreferencesPath);
        }

        Application EnsureApplication(InstalledPackage package)
        {
            if (package.Application == null)
            {
                var application = (Application)Activator.CreateInstance(package.ApplicationType, new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer });
                application._package = package;
                package.Application = application;
                if (Application.Context == null)
                {
                    // Each app has its own process on a phone; here the first app started keeps
                    // the static context, and other apps must not use it.
                    Application.Context = application;
                }
                application.OnCreate();
            }
            return package.Application;
        }

        /// <summary>
        /// Starts an app from its launcher activity, as a tap on its icon does.
        /// </summary>
        public void Launch(string packageName)
        {
            var package = FindPackage(packageName);
            Run(() =>
            {
                EnsureApplication(package);
                var intent = new Intent(Intent.ActionMain);
                intent.AddCategory(Intent.CategoryLauncher);
                intent.Component = new ComponentName(package.Name, package.Launcher.FullName) { Type = package.Launcher };
                LaunchActivity(package.Launcher, intent, null, -1, null);
            });
        }

        /// <summary>
        /// Runs an action on the UI thread and waits for the app to settle.
        /// </summary>
        public void Run(Action action)
        {
            Looper.MainLooper.Invoke(() =>
            {
                try
                {
                    action();
                }
                catch (System.Exception e)
                {
                    ReportCrash(e);
                }
            });
            Settle();
        }

        /// <summary>
        /// Waits until the UI thread has nothing due, twice in a row a little apart, so that work
        /// posted back from short background tasks is done too.
        /// </summary>
        public void Settle(int milliseconds = 150)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline)
            {
                Looper.MainLooper.WaitIdle(TimeSpan.FromSeconds(30));
                Thread.Sleep(milliseconds);
                if (Looper.MainLooper.WaitIdle(TimeSpan.Zero))
                {
                    return;
                }
            }
        }

        #region Activities

        public Activity TopActivity
        {
            get { return _stack.Count == 0 ? null : _stack[_stack.Count - 1]; }
        }

        public IReadOnlyList<Activity> Activities
        {
            get { return _stack.ToList(); }
        }

        Type Resolve(Intent intent)
        {
            if (intent.Component != null)
            {
                if (intent.Component.Type != null)
                {
                    return intent.Component.Type;
                }
                foreach (var package in _packages)
                {
                    var type = package.Activities.FirstOrDefault(t => t.FullName == intent.Component.ClassName);
                    if (type != null)
                    {
                        return type;
                    }
                }
                return null;
            }
            // An implicit intent goes straight to the first matching activity, in install order.
            // Android shows a picker when several apps match.
            foreach (var package in _packages)
            {
                if (intent.Package != null && intent.Package != package.Name)
                {
                    continue;
                }
                var type = package.Activities.FirstOrDefault(t => package.Accepts(t, intent));
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves an intent and starts the activity on the main looper; results go to the
        /// activity or fragment that asked.
        /// </summary>
        internal void StartActivity(Context context, Intent intent, int requestCode, Android.Support.V4.App.Fragment fragment)
        {
            var target = intent;
            // No chooser is shown. The wrapped intent starts its first match directly, and when
            // nothing matches only a note is logged, where Android shows the chooser UI.
            if (intent.Action == Intent.ActionChooser)
            {
                target = (Intent)intent.GetParcelableExtra(Intent.ExtraIntent);
            }
            var type = Resolve(target);
            if (type == null)
            {
                if (intent.Action == Intent.ActionChooser)
                {
                    Note("No apps can perform this action: " + target);
                    return;
                }
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            }
            var delivered = new Intent(target);
            if (target.RawExtras != null)
            {
                delivered.RawExtras = target.RawExtras.Marshal();
            }
            var caller = context as Activity;
            Log("start " + delivered);
            Looper.MainLooper.Post(() => LaunchActivity(type, delivered, caller, requestCode, fragment));
        }

        void LaunchActivity(Type type, Intent intent, Activity caller, int requestCode, Android.Support.V4.App.Fragment fragment)
        {
            var package = PackageOf(type);
            EnsureApplication(package);
            var top = TopActivity;
            if (top != null && top._state == ActivityState.Resumed)
            {
                SetState(top, ActivityState.Paused);
            }
            var activity = (Activity)Activator.CreateInstance(type);
            activity._package = package;
            activity.Intent = intent;
            activity._caller = caller;
            activity._requestCode = requestCode;
            activity._callerFragment = fragment;
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            activity.Title = package.Resources.Resolve(attribute != null && attribute.Label != null ? attribute.Label : package.Label);
            _stack.Add(activity);
            SetState(activity, ActivityState.Created);
            if (activity._finishing)
            {
                return;
            }
            SetState(activity, ActivityState.Started);
            SetState(activity, ActivityState.Resumed);
            if (top != null && _stack.Contains(top) && top._state == ActivityState.Paused)
            {
                SetState(top, ActivityState.Stopped);
            }
        }

        void SetState(Activity activity, ActivityState state)
        {
            switch (state)
            {
                case ActivityState.Created:
                    activity.PerformCreate(null);
                    break;
                case ActivityState.Started:
                    if (activity._state == ActivityState.Stopped)
                    {
                        activity.PerformRestart();
                    }
                    activity.PerformStart();
                    break;
                case ActivityState.Resumed:
                    activity.PerformResume();
                    break;
                case ActivityState.Paused:
                    activity.PerformPause();
                    break;
                case ActivityState.Stopped:
                    activity.PerformStop();
                    break;
                case ActivityState.Destroyed:
                    activity.PerformDestroy();
                    break;
            }
            activity._state = state;
            activity.DispatchState(state);
            if (state == ActivityState.Resumed)
            {
                InvalidateOptionsMenu(activity);
                if (activity.Window.Content != null)
                {
                    activity.Window.ScheduleTraversal();
                }
            }
        }

        /// <summary>
        /// Finishes an activity on the main looper: the one below gets the result and resumes.
        /// </summary>
        internal void FinishActivity(Activity activity)
        {
            if (activity._finishing)
            {
                return;
            }
            activity._finishing = true;
            Looper.MainLooper.Post(() =>
            {
                if (!_stack.Contains(activity))
                {
                    return;
                }
                var wasTop = activity == TopActivity;
                if (activity._state == ActivityState.Resumed)
                {
                    SetState(activity, ActivityState.Paused);
                }
                _stack.Remove(activity);
                _dialogs.RemoveAll(dialog => dialog.Context == activity);
                var next = TopActivity;
                if (wasTop && next != null)
                {
                    if (activity._caller == next && activity._requestCode >= 0)
                    {
                        if (activity._callerFragment != null)
                        {
                            activity._callerFragment.OnActivityResult(activity._requestCode, (int)activity._resultCode, activity._resultData);
                        }
                        else
                        {
                            next.PerformActivityResult(activity._requestCode, activity._resultCode, activity._resultData);
                        }
                    }
                    if (next._state != ActivityState.Resumed)
                    {
                        SetState(next, ActivityState.Started);
                        SetState(next, ActivityState.Resumed);
                    }
                }
                if (activity._state == ActivityState.Paused || activity._state == ActivityState.Started)
                {
                    SetState(activity, ActivityState.Stopped);
                }
                if (activity._state != ActivityState.Initialized)
                {
                    SetState(activity, ActivityState.Destroyed);
                }
                Log("finished " + activity.GetType().Name + " result " + activity._resultCode);
            });
        }

        internal void InvalidateOptionsMenu(Activity activity)
        {
            Looper.MainLooper.Post(() =>
            {
                if (activity._state != ActivityState.Resumed)
                {
                    return;
                }
                var menu = new Android.Views.Menu(activity);
                activity.OnCreateOptionsMenu(menu);
                activity.DispatchCreateOptionsMenu(menu);
                activity.OnPrepareOptionsMenu(menu);
                activity._menu = menu;
            });
        }

        #endregion

        #region Dialogs

        internal void ShowDialog(Dialog dialog)
        {
            _dialogs.Add(dialog);
        }

        internal void DismissDialog(Dialog dialog)
        {
            _dialogs.Remove(dialog);
        }

        public Dialog TopDialog
        {
            get
            {
                var top = TopActivity;
                return _dialogs.LastOrDefault(dialog => top == null || dialog.Context == top || !(dialog.Context is Activity) || _stack.Contains(dialog.Context as Activity));
            }
        }

        internal void Note(string message)
        {
            Log(message);
            _notes.Add(message);
        }

        #endregion

        public void Dispose()
        {
            if (Looper.MainLooper != null)
            {
                Looper.MainLooper.Quit();
            }
            if (__current == this)
            {
                __current = null;
            }
        }
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }
}
