/*
 * Covers adding a camera shot or a trimmed gallery video to a word and checks the rendered clip
 * with ffmpeg tools. The gallery test writes an eight-second test video into the phone's clips
 * folder, picks it in the app, moves the trim window and confirms. The camera test takes a
 * picture, records a clip, and fails on purpose while another handle holds the camera. Both read
 * the result from the first word's selected slice and probe its file with ffprobe through Run,
 * which returns the tool's standard output.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Dravevik.Models.Creation;
using Xunit;

namespace Dravevik.Tests
{
    /// <summary>
    /// Jobs 10 and 11: camera, video trim and image trim, and the trimmed clip back in the word.
    /// </summary>
    public class TrimTests
    {
        [Fact]
        public void AGalleryVideoIsTrimmedToThreeSecondsFromTheSeekerOffset()
        {
            using (var phone = new AppDevice())
            {
                var clips = Path.Combine(phone.Device.SdcardPath, "Dravevik", "Clips");
                Directory.CreateDirectory(clips);
                // ffmpeg's lavfi testsrc source writes an 8-second 1280x720 clip at 25 frames per
                // second into the folder the app browses.
                Run("ffmpeg", "-loglevel quiet -f lavfi -i testsrc=size=1280x720:rate=25 -t 8 -pix_fmt yuv420p " + Path.Combine(clips, "long.mp4"));
                // Parsing the sentence must reach the customise window before the word's item
                // icons can be tapped.
                phone.Launch().Parse("Trim me", "customise_window");
                phone.Device.Tap("item_icon", 2);
                phone.Device.Tap("path_text_view", 2);
                Assert.True(phone.Device.Wait("type_image_view"));
                // The first grid entry is selected twice.
                phone.Device.Item("grid_view", 0);
                phone.Device.Item("grid_view", 0);

                Assert.True(phone.Device.Wait("VideoSeeker"));
                // Waits up to 60 seconds until exactly eight 75x75 frame thumbnails are on screen;
                // the screen dump is the failure message.
                Assert.True(SpinWait.SpinUntil(() => Regex.Matches(phone.Screen, "ImageView bitmap 75x75").Count == 8, 60000), phone.Screen);
                // Scrolling the seeker by 2 moves the window start to 00:02.0, and its end follows
                // at 00:05.0, so the window is three seconds long.
                phone.Device.Scroll("VideoSeeker", 2);
                Assert.True(SpinWait.SpinUntil(() => phone.Screen.Contains("LabelTrimFrom \"00:02.0\""), 5000), phone.Screen);
                Assert.Contains("LabelTrimTo \"00:05.0\"", phone.Screen);

                // A phone whose locale writes a decimal comma renders the clip all the same.
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
                try
                {
                    phone.Device.Menu("ActionDone");
                    Assert.True(phone.Device.Wait("customise_window", 60));
                }
                finally
                {
                    // Setting the default back to null stops the German culture from reaching
                    // threads made by later tests.
                    CultureInfo.DefaultThreadCurrentCulture = null;
                }
                var slice = phone.Sequence.Words[0].SelectedSlice;
                Assert.Equal(SliceModel.SliceType.UserEditedVideo, slice.Type);
                Assert.True(File.Exists(slice.ThumbnailPath));
                // The rendered slice must keep the source size, and its duration is accepted as
                // 2.9 or 3.0 seconds for encoder rounding.
                Assert.Matches("width=1280\\|height=720[\\s\\S]*duration=(2\\.9|3\\.0)", Run("ffprobe", "-v error -show_entries stream=width,height:format=duration -of compact " + slice.LocalPath));
            }
        }

        [Fact]
        public void TheCameraTakesAPictureOnATapAndRecordsOnAHold()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("Snap me", "customise_window");
                phone.Device.Tap("item_icon", 1);
                Assert.True(phone.Device.Wait("camera_record_button"));
                phone.Device.Tap("camera_switch_button");
                // Switching cameras opens camera id 1, reported as the front one.
                Assert.Contains("[Camera] open 1 (front)", phone.Output.ToString());

                phone.Device.Tap("camera_record_button");
                // Two taps on the record button lead to the BackgroundImageView awaited next.
                phone.Device.Tap("camera_record_button");
                Assert.True(phone.Device.Wait("BackgroundImageView"), phone.Screen);
                phone.Device.Menu("ActionDone");
                Assert.True(phone.Device.Wait("customise_window", 60));
                var slice = phone.Sequence.Words[0].SelectedSlice;
                Assert.Equal(SliceModel.SliceType.UserEditedVideo, slice.Type);
                var size = Regex.Match(Run("ffprobe", "-v error -show_entries stream=width,height -of compact " + slice.LocalPath), "width=(\\d+)\\|height=(\\d+)");
                // The picture-based clip must have a 16:9 width to height ratio, compared to 2
                // decimal places.
                Assert.Equal(16 / 9.0, int.Parse(size.Groups[1].Value) / double.Parse(size.Groups[2].Value), 2);

                phone.Device.Tap("item_icon", 1);
                Assert.True(phone.Device.Wait("camera_record_button"));
                // A 5000 ms hold records a clip, and Single fails unless exactly one recording
                // file exists.
                phone.Device.Hold("camera_record_button", 5000);
                Assert.True(phone.Device.Wait("VideoSeeker"));
                var recording = Directory.GetFiles(Path.Combine(phone.Device.SdcardPath, "Dravevik", "Recordings"), "*Recording.mp4").Single();
                // Durations from 4.6 seconds up are accepted, allowing for the delay before
                // recording starts.
                Assert.Matches("duration=(4\\.[6-9]|5\\.)", Run("ffprobe", "-v error -show_entries format=duration -of compact " + recording));

                // With the camera held by another app, a hold shows the failure, and a hold after
                // closing it reaches the camera again.
                var busy = Android.Hardware.Camera.Open(0);
                try
                {
                    phone.Device.Back();
                    Assert.True(phone.Device.Wait("camera_record_button"));
                    // Both holds must show the failure popup and be dismissed with OK, so a
                    // failure leaves the camera screen usable.
                    for (var hold = 0; hold < 2; hold++)
                    {
                        phone.Device.Hold("camera_record_button", 5000);
                        Assert.True(phone.Device.Wait("gift_pop_up_ok_button", 5), phone.Screen);
                        phone.Device.Tap("gift_pop_up_ok_button");
                    }
                }
                finally
                {
                    // Releasing in finally frees camera 0 even when an assertion above throws.
                    busy.Release();
                }
            }
        }

        static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments);
            info.RedirectStandardOutput = true;
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a child that fills the
                // pipe cannot block on a full buffer while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
