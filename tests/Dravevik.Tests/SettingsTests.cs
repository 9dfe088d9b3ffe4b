/*
 * Checks the settings screen and what leaves the app: a changed endpoint takes effect on the next
 * parse, the feedback and privacy entries start their intents, and analytics receive events and
 * the push registration. The settings test starts a second server with its own log, so each
 * request can be told apart by which log it lands in.
 */
using System;
using System.IO;
using System.Threading;
using Dravevik.Stubs.Server;
using Xunit;

namespace Dravevik.Tests
{
    /// <summary>
    /// Jobs 14 to 16: settings and static pages, feedback, tracking and push registration.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void SettingsApplyToTheNextRequestAndRender()
        {
            // Port 0 lets the second server take any free port, and its ApiEndpoint is then typed
            // into the settings.
            using (var second = new StandInServer())
            using (var phone = new AppDevice().Launch())
            {
                var log = new StringWriter();
                second.Log = TextWriter.Synchronized(log);
                second.Start(0);

                phone.Device.Menu("MenuSettings");
                // The defaults shown here are the Custom environment pointing at the shared
                // server, 0 FFmpeg threads and the quiet log level.
                Assert.Contains("DeveloperAPIEnvironment \"API environment\" = \"Custom\"", phone.Screen);
                Assert.Contains("DeveloperAPICustomEndpoint \"Custom API endpoint\" = \"" + AppDevice.Server.ApiEndpoint + "\"", phone.Screen);
                Assert.Contains("DeveloperFFmpegThreads \"FFmpeg threads\" = \"0\"", phone.Screen);
                Assert.Contains("DeveloperFFmpegLogLevel \"FFmpeg log level\" = \"quiet\"", phone.Screen);

                phone.Device.Tap("DeveloperAPICustomEndpoint");
                phone.Device.Type("edit", second.ApiEndpoint);
                phone.Device.Tap("positive");
                // Item 3 of the log level dialog must store "info".
                phone.Device.Tap("DeveloperFFmpegLogLevel");
                phone.Device.Item("dialog", 3);
                Assert.Equal("info", Preferences.FFmpegLogLevel);

                phone.Device.Back();
                // The parse after leaving settings must go only to the second server, and none may
                // reach the shared one.
                phone.Parse("Elsewhere", "customise_window");
                Assert.Contains("/api/v1/message/parse {\"message\":\"Elsewhere\"}", log.ToString());
                Assert.DoesNotContain("message/parse", phone.ServerLog.ToString());
            }
        }

        [Fact]
        public void StaticPagesAndFeedbackOpenTheirIntents()
        {
            using (var phone = new AppDevice().Launch())
            {
                // No app on the device handles the SENDTO intent, so the screen shows a note that
                // prints the intent with its extras.
                phone.Device.Menu("MenuFeedback");
                Assert.Contains("note: No apps can perform this action: Intent { act=android.intent.action.SENDTO dat=mailto: extras=Bundle[android.intent.extra.EMAIL=[feedback@mail.example], android.intent.extra.SUBJECT=Dravevik for Messenger Feedback] }", phone.Screen);

                phone.Device.Menu("MenuSettings");
                phone.Device.Tap("privacy");
                Assert.Contains("== WebActivity \"Privacy Policy\"", phone.Screen);
                Assert.Contains("WebView url https://www.dravevik.com/privacy", phone.Screen);
            }
        }

        [Fact]
        public void EventsAndThePushRegistrationReachAnalytics()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("Track me", "customise_window");
                // Quit, then a short sleep so the termination events are written to Output before
                // it is read.
                phone.Device.Quit();
                Thread.Sleep(500);

                var output = phone.Output.ToString();
                // Expects a PeopleSet with a hex id and a push token list. Each event must be
                // tracked by both analytics outputs, the parse must be timed, and PeopleAdd must
                // count one Start Loading Clips event.
                Assert.Matches("\\[Mixpanel\\] PeopleSet [0-9a-f]+ \\{\\$android_devices=\\[APA91b[^\\]]+\\]\\}", output);
                foreach (var name in new[] { "App Opened", "Start Loading Clips", "Create Dravevik", "App Terminated" })
                {
                    Assert.Contains("[Mixpanel] Track \"" + name + "\"", output);
                    Assert.Contains("[Insights] Track \"" + name + "\"", output);
                }
                Assert.Contains("[Insights] Time \"Parse Sequence\"", output);
                Assert.Matches("\\[Mixpanel\\] PeopleAdd [0-9a-f]+ \\{Number of Start Loading Clips Events=1\\}", output);
            }
        }
    }
}
