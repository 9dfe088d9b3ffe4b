/*
 * Runs the preview render from start to finish and checks the CreationService progress lines, the
 * mp4 produced on the device's sdcard, the publish step, a word whose clip cannot be fetched, and
 * stopping the build with Back. Progress is read from the [CreationService] lines in Output. The
 * finished file is inspected by running the ffprobe command-line tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Dravevik.Tests
{
    /// <summary>
    /// Jobs 12 and 13: CreationService builds the video, the preview shows it, Messenger gets it.
    /// </summary>
    public class RenderTests
    {
        [Fact]
        public void PreviewBuildsTheVideoAndPublishHandsItToMessenger()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("Hello big world", "customise_window");
                // Picks a soundtrack so the video gets an audio stream, which is checked below.
                phone.Device.Tap("item_icon", 4);
                phone.Device.Tap("nameTextView", 2);
                phone.Device.Menu("MenuPreview");
                Assert.True(phone.Device.Wait("PreviewVideoView", 120), phone.Screen);
                Assert.Contains("service CreationService destroyed", phone.Log.ToString());

                // Idle lines are dropped. Substring(18) removes the 18 characters of
                // "[CreationService] ", leaving the state and its index. The expected order is
                // font, soundtrack, then a download and a build for each of the three words, then
                // the whole video and its thumbnail.
                var states = phone.Output.ToString().Split('\n').Where(line => line.StartsWith("[CreationService]") && !line.Contains("Idle")).Select(line => line.Trim()).ToArray();
                Assert.Equal(new[] { "DownloadingFont 0", "DownloadingSoundtrack 0", "DownloadingWord 0", "BuildingWord 0", "DownloadingWord 1", "BuildingWord 1", "DownloadingWord 2", "BuildingWord 2", "BuildingDravevik 0", "BuildingDravevikThumbnail 0" }, states.Select(line => line.Substring(18)));
                // Exactly one file must be in the Dravevik folder, named from the sentence as
                // HelloBigWorld.mp4.
                var video = Directory.GetFiles(Path.Combine(phone.Device.SdcardPath, "Dravevik")).Single();
                Assert.EndsWith("HelloBigWorld.mp4", video);
                // The video stream must be 480x270 and an audio stream must exist. The duration
                // must be within 0.1 s of the sum of the word durations.
                var probe = Probe(video);
                Assert.Contains("codec_type=video|width=480|height=270", probe);
                Assert.Contains("codec_type=audio", probe);
                // Takes the text after "duration=" and parses it with the invariant culture, so a
                // value like 3.5 reads the same under any locale.
                var duration = double.Parse(probe.Split("duration=")[1].Trim(), System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange(duration, phone.Sequence.Words.Sum(word => word.Duration) - 0.1, phone.Sequence.Words.Sum(word => word.Duration) + 0.1);

                Assert.Contains("[Mixpanel] Track \"Preview\"", phone.Output.ToString());
                // Publishing must log the share with its type and metadata, and put a copy of the
                // file in the other installed package's files folder.
                phone.Device.Menu("PublishButton");
                Assert.Contains("[Messenger] shared " + video + " type video/mp4 app YOUR_FACEBOOK_APP_ID metadata \"Hello big world\"", phone.Output.ToString());
                Assert.True(File.Exists(Path.Combine(phone.Folder, "data", "com.facebook.orca", "files", Path.GetFileName(video))));

                // Going back from the preview must delete the rendered file.
                phone.Device.Back();
                Assert.False(File.Exists(video));
                Assert.Contains("customise_window", phone.Screen);
            }
        }

        [Fact]
        public void AWordThatCannotBeFetchedShowsItsFailure()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("Lonely", "customise_window");
                // Points the selected slice at a remote id on an endpoint that cannot be fetched.
                // The render must then show the single-word failure dialog within 60 s, and OK
                // must return to customise with the service destroyed.
                var slice = phone.Sequence.Words[0].SelectedSlice;
                slice.Id = "unreachable";
                slice.Type = Models.Creation.SliceModel.SliceType.RemoteVideo;
                slice.ServerEndpoint = "http://127.0.0.1:9";
                phone.Device.Menu("MenuPreview");
                Assert.True(phone.Device.Wait("positive", 60));
                Assert.Contains("message \"Uploading a single word failed.\"", phone.Screen);

                phone.Device.Tap("positive");
                Assert.Contains("customise_window", phone.Screen);
                Assert.Contains("service CreationService destroyed", phone.Log.ToString());
            }
        }

        [Fact]
        public void BackDuringTheBuildStopsIt()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("One two three four", "customise_window");
                // Back comes right after Preview. The test then waits up to 60 s for "Stopped",
                // and no mp4 may exist anywhere on the sdcard.
                phone.Device.Menu("MenuPreview");
                phone.Device.Back();
                Assert.Contains("customise_window", phone.Screen);

                Assert.True(SpinWait.SpinUntil(() => phone.Output.ToString().Contains("[CreationService] Stopped"), 60000));
                Assert.Empty(Directory.GetFiles(phone.Device.SdcardPath, "*.mp4", SearchOption.AllDirectories));
            }
        }

        static string Probe(string path)
        {
            // With -of compact, ffprobe prints one line per entry, such as a stream line with
            // codec_type, width and height and a format line with duration. Only stdout is
            // redirected, and it is read to the end before the process is disposed.
            var info = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_type,width,height:format=duration -of compact \"" + path + "\"");
            info.RedirectStandardOutput = true;
            using (var process = Process.Start(info))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }
    }
}
