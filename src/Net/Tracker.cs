/*
 * Sends usage events to Mixpanel and Xamarin Insights and registers the device for push messages.
 * The constructor takes the Android ID as the device's distinct id and builds the Mixpanel client
 * with app and device properties. It routes Mixpanel's posts through OnMixpanelHTTPPost and then
 * starts push registration on a background task. Track runs on a background task as well: it adds
 * memory use, sends the event to Mixpanel, adds one to a per-event counter on the person profile,
 * and forwards the event to Insights. Failures there are only logged. ReportException and
 * TrackBenchmark pass straight through to Insights.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Mixpanel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dravevik.Shared;

namespace Dravevik.Net
{
    public class Tracker
    {
        MixpanelClient _mixpanel;
        string _distinctId;

        public Tracker()
        {
            // The same Android ID is used both in the client's properties and as the profile key
            // in every PeopleSet call below.
            _distinctId = Settings.Secure.GetString(Application.Context.ContentResolver, Settings.Secure.AndroidId);

            var mixpanelConfig = new MixpanelConfig();
            mixpanelConfig.MixpanelPropertyNameFormat = MixpanelPropertyNameFormat.None;
            // Every Mixpanel request is sent by OnMixpanelHTTPPost instead of the library's own
            // sender.
            mixpanelConfig.HttpPostFn = OnMixpanelHTTPPost;

            var packageInfo = Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0);
            _mixpanel = new MixpanelClient("YOUR_MIXPANEL_TOKEN", mixpanelConfig, new Dictionary<string, object>{
                { "App Release", packageInfo.VersionName },
                { "App Version", packageInfo.VersionCode },
                { "App Package", packageInfo.PackageName },
                { "App First Installed", packageInfo.FirstInstallTime },
                { "App Last Updated", packageInfo.LastUpdateTime },
                { "Manufacturer", Build.Manufacturer },
                { "Model", Build.Model },
                { "Hardware", Build.Hardware },
                { "Brand", Build.Brand },
                { "Board", Build.Board },
                { "CPU Instruction Set #1", Build.CpuAbi },
                { "CPU Instruction Set #2", Build.CpuAbi2 },
                { "Operating System", "Android" },
                { "OS Version", Build.VERSION.Release },
                { "distinct_id", _distinctId }
            });

            _mixpanel.PeopleSet(new { });

            // This only queues the work, so the constructor returns before registration finishes.
            RegisterPushNotifications();
        }

        /// <summary>
        /// Sends the form data synchronously and returns true only when the reply body is exactly
        /// "1". Network errors are not caught here.
        /// </summary>
        bool OnMixpanelHTTPPost(string url, string data)
        {
            Console.WriteLine("[OnMixpanelHTTPPost] {0} {1}", url, data);
            // Appended after the log line, so the logged data does not show this parameter.
            data += "&ip=1";
            var request = WebRequest.CreateHttp(url);
            request.Method = WebRequestMethods.Http.Post;
            request.ContentType = "application/x-www-form-urlencoded";
            request.Accept = "*/*";
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
            // Compressed replies are decompressed automatically, so the comparison with "1" sees
            // plain text.
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;

            using (var requestStream = request.GetRequestStream())
            {
                using (var writer = new System.IO.StreamWriter(requestStream))
                {
                    writer.Write(data);
                }
            }
            using (var response = request.GetResponse())
            {
                using (var responseStream = response.GetResponseStream())
                {
                    using (var reader = new System.IO.StreamReader(responseStream))
                    {
                        return reader.ReadToEnd() == "1";
                    }
                }
            }
        }

        public MixpanelClient Mixpanel => _mixpanel;

        public void RegisterPushNotifications()
        {
            // Registration runs on a background task and blocks, so it is kept off the caller's
            // thread; a failure is reported.
            Task.Run(() =>
            {
                try
                {
                    // Anything thrown during registration, including by the blocking Register
                    // call, is reported as a warning.
                    OnRegisterGoogleCloudMessaging();
                }
                catch (Exception e)
                {
                    ReportException(Severity.Warning, e);
                }
            });
        }

        void OnRegisterGoogleCloudMessaging()
        {
            var gcm = Android.Gms.Gcm.GoogleCloudMessaging.GetInstance(Application.Context);
            // Register blocks until an id comes back. That id is then passed to the public
            // overload.
            RegisterPushNotifications(gcm.Register(new[] { "YOUR_GCM_SENDER_ID" }));
        }

        public void RegisterPushNotifications(string registrationId)
        {
            // The device list is emptied first and then set to a one-item array, so the profile
            // ends up holding only this id.
            UnregisterPushNotifications();
            Console.WriteLine("[Tracker] Registered push notifications successfully for device: {0}", registrationId);
            _mixpanel.PeopleSet(_distinctId, new Dictionary<string, object>
            {
                { "$android_devices", new [] { registrationId } }
            });
        }

        public void UnregisterPushNotifications()
        {
            Console.WriteLine("[Tracker] Unregistering push notifications.");
            _mixpanel.PeopleSet(_distinctId, new Dictionary<string, object>
            {
                { "$android_devices", new string[] { } }
            });
        }

        /// <summary>
        /// Duplicate keys make Dictionary.Add throw on the caller's thread, before any background
        /// work starts.
        /// </summary>
        public void Track(string id, params KeyValuePair<string, object>[] pairs)
        {
            var data = new Dictionary<string, object>();
            foreach (var pair in pairs)
            {
                data.Add(pair.Key, pair.Value);
            }

            Track(id, data);
        }

        /// <summary>
        /// The caller's dictionary itself gets two keys added, on a background thread after this
        /// method returns. If it already holds "Memory Usage", Add throws, the error is logged, and
        /// nothing is sent.
        /// </summary>
        public void Track(string id, IDictionary<string, object> data = null)
        {
            Task.Run(() =>
            {
                try
                {
                    if (data == null)
                        data = new Dictionary<string, object>();
                    // Memory is reported in megabytes, for example 52,428,800 bytes gives 50.
                    data.Add("Memory Usage", SizeHelper.ConvertToMB(EnvironmentHelper.CurrentMemoryUsage()));
                    _mixpanel.Track(id, data);

                    // Added after the Mixpanel call, so only Insights sees this key. For id
                    // "Share" the key is "Number of Share Events".
                    data.Add("Number of " + id + " Events", 1);
                    Global.Tracker.Mixpanel.PeopleAdd(new Dictionary<string, object> { { "Number of " + id + " Events", 1 } });

                    // Insights takes string values, so each value is turned into a string. A null
                    // value throws and is caught below.
                    Xamarin.Insights.Track(id, data.ToDictionary(p => p.Key, p => p.Value.ToString()));
                }
                catch (Exception)
                {
                    Console.WriteLine("[Tracker] Error: {0}", id);
                }
                finally
                {
                    // Runs whether or not the event was sent, so a failure logs two lines.
                    Console.WriteLine("[Tracker] {0}", id);
                }
            });
        }

        /// <summary>
        /// Returns the Insights timing handle. The caller must stop or dispose it.
        /// </summary>
        public Xamarin.ITrackHandle TrackBenchmark(string id, IDictionary<string, string> data = null)
        {
            return Xamarin.Insights.TrackTime(id, data);
        }

        public void ReportException(Severity severity, Exception exception, IDictionary<string, string> data = null)
        {
            // Warning is kept for any value the switch does not match.
            var xamarinSeverity = Xamarin.ReportSeverity.Warning;
            switch (severity)
            {
                case Severity.Error:
                    xamarinSeverity = Xamarin.ReportSeverity.Error;
                    break;
                case Severity.Warning:
                    xamarinSeverity = Xamarin.ReportSeverity.Warning;
                    break;
            }
            try
            {
                // The cast works for Dictionary<string, string> and for null. Other
                // implementations may throw InvalidCastException, which is caught and logged, so
                // nothing is reported.
                Xamarin.Insights.Report(exception, (System.Collections.IDictionary)data, xamarinSeverity);
            }
            catch (Exception error)
            {
                Console.WriteLine("[Tracker] Exception: {0}", error);
            }
        }

        public enum Severity { Error, Warning }
    }
}
