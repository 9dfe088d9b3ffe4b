/*
 * Android application object that stores itself in a static singleton, tells the shared Global
 * object when the app starts and terminates, and starts analytics on a background task so that
 * startup does not wait for it.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Lang;
using Mixpanel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Console = System.Console;
using Math = System.Math;


namespace Dravevik
{
    [Android.Runtime.Preserve]
    [Application(AllowBackup = true)]
    public class App : Application
    {
        /// <summary>
        /// The Android runtime uses this handle-and-ownership constructor when it creates the
        /// managed wrapper for the Java-side application.
        /// </summary>
        public App(IntPtr handle, JniHandleOwnership transfer)
            : base(handle, transfer)
        {
        }

        public Activity Activity { get; set; }
        public static App Instance { get; set; }
        public override void OnCreate()
        {
            base.OnCreate();
            // This is set before the Global call, so code run from that call can already read
            // App.Instance.
            Instance = this;

            Global.Instance.OnApplicationCreated();

            Task.Run(() =>
            {
                Xamarin.Insights.Initialize("YOUR_INSIGHTS_API_KEY", ApplicationContext);
                // This runs on the same background task, after Insights initialization returns.
                Global.Tracker.Track("App Opened");
            });
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            Global.Instance.OnApplicationDestroyed();
        }
    }
}
