/*
 * Drives the app through the customise screen after a parse and checks what the clip pager, the
 * font and soundtrack pickers and the device gallery do to the current SequenceModel. Each test
 * opens an AppDevice and parses a sentence to reach customise_window. It then taps, swipes and
 * scrolls by view id, and reads phone.Screen, phone.Sequence, the shared server's request log and
 * the printed Output. Output only grows, so the soundtrack test saves its length as a mark before
 * a step and matches only the text written after it. The gallery tests write files under the
 * device's sdcard folder before calling Launch, so the files exist before the app starts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dravevik.Utils;
using Xunit;

namespace Dravevik.Tests
{
    /// <summary>
    /// Jobs 6 to 9 on the customise screen: clips, fonts, soundtracks and the gallery.
    /// </summary>
    public class CustomiseTests
    {
        [Fact]
        public void ClipsPageFetchMoreAndTheSelectedOnePlaysItsOwnVideo()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("One two three four five", "customise_window");
                var preferences = phone.Device.Preferences(phone.Package);
                // The current endpoint is saved so it can be put back after the failing fetch
                // below. Each commit is followed by Preferences.Update so the next fetch uses the
                // new value.
                var endpoint = preferences.GetString("DeveloperAPICustomEndpoint", null);
                preferences.Edit().PutString("DeveloperAPICustomEndpoint", "http://127.0.0.1:9/api/v1").Commit();
                Preferences.Update(Android.App.Application.Context);
                // Swiping to page 5 and back to page 1 leaves the first word's card showing, which
                // is checked next.
                phone.Device.Swipe("customise_window", 5);
                phone.Device.Swipe("customise_window", 1);
                Assert.Contains("sentence_card_word \"One\"", phone.Screen);

                // Scrolling the clip list to item 9 asks for more clips. The endpoint now points
                // where parsing fails with a server error, so the test waits up to 30 s for a
                // warning report in Output.
                phone.Device.Scroll("sentence_card_list", 9);
                Assert.True(SpinWait.SpinUntil(() => phone.Output.ToString().Contains("[Insights] Report Warning"), 30000));
                preferences.Edit().PutString("DeveloperAPICustomEndpoint", endpoint).Commit();
                Preferences.Update(Android.App.Application.Context);

                // With the endpoint restored, the same scroll must reach the server twice. One
                // call is a Giphy page at offset 5, after the first page of limit 5 at offset 0.
                // The other is a slices/more call whose exclude list starts with the ids the word
                // already holds.
                phone.Device.Scroll("sentence_card_list", 9);
                Assert.True(SpinWait.SpinUntil(() => phone.ServerLog.ToString().Contains("q=One&limit=5&offset=5"), 30000));
                Assert.Contains("/api/v1/slices/more {\"word\":\"One\",\"exclude\":[\"a3eaed7dc259e4c5d3eabe8dc700a1b4\",\"slice-one-1\"", phone.ServerLog.ToString());

                // The word is taken before the tap so its SelectedSlice can be compared by
                // reference. Tapping list item 3 is expected to select Slices[1].
                var word = phone.Sequence.Words[0];
                phone.Device.Item("sentence_card_list", 3);
                var chosen = word.SelectedSlice;
                Assert.Same(word.Slices[1], chosen);

                // Tapping the selected clip again plays it. The test expects a GET for its SD url
                // on the server, a file in the cache at creation/slices/<id>/low.mp4, and a play
                // line naming that local path.
                phone.Device.Item("sentence_card_list", 3);
                var saved = Global.Cache.FetchPath("creation", "slices", chosen.Id, "low.mp4");
                Assert.True(SpinWait.SpinUntil(() => phone.Output.ToString().Contains("[MediaPlayer] play " + saved), 30000));
                Assert.Contains("GET " + chosen.VideoSDUrl, phone.ServerLog.ToString());
                Assert.True(File.Exists(saved));

                // The clip adapter is reached through the list's HeaderViewListAdapter wrapper to
                // get the last loaded clip. Tapping item ContentCount must select that clip.
                var list = (Widgets.WordListView)phone.Device.FindView("sentence_card_list");
                var clips = (Views.WordClipsPagerAdapter)((Android.Widget.HeaderViewListAdapter)list.Adapter).WrappedAdapter;
                var last = clips[clips.ContentCount - 1];
                phone.Device.Item("sentence_card_list", clips.ContentCount);
                Assert.Same(last, word.SelectedSlice);
            }
        }

        [Fact]
        public void FontAndSoundtrackChoicesApply()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("Big dog", "customise_window");

                // item_icon 3 opens the fonts. Tapping the second NameTextView row picks Fonts[1],
                // and the new font shows both in the list and on the word card.
                phone.Device.Tap("item_icon", 3);
                phone.Device.Tap("NameTextView", 2);
                Assert.Same(FontHelper.Fonts[1], phone.Sequence.Font);
                Assert.Contains("NameTextView \"Sans Bold\" font DejaVuSans-Bold.ttf color #ff1e88e5", phone.Screen);
                Assert.Contains("sentence_card_word \"Big\" font DejaVuSans-Bold.ttf", phone.Screen);

                // item_icon 4 opens the soundtracks. Three taps on the same row must give play,
                // stop and play of soundtrack2, with no "state" line from the player.
                phone.Device.Tap("item_icon", 4);
                phone.Device.Tap("nameTextView", 2);
                phone.Device.Tap("nameTextView", 2);
                phone.Device.Tap("nameTextView", 2);
                Assert.Same(SoundtrackHelper.Soundtracks[1], phone.Sequence.Soundtrack);
                // Only the [MediaPlayer] lines are kept and joined by newlines, so the regexes see
                // the player calls in order with nothing else between them.
                var player = string.Join("\n", phone.Output.ToString().Split('\n').Where(line => line.StartsWith("[MediaPlayer]")));
                Assert.Matches("play .*soundtrack2.m4a\\s+\\[MediaPlayer\\] stop .*soundtrack2.m4a\\s+\\[MediaPlayer\\] play .*soundtrack2.m4a", player);
                Assert.DoesNotContain("state", player);

                // The ^ and $ anchors require exactly stop, play, stop across the trip to Settings
                // and back plus the two taps.
                var mark = phone.Output.ToString().Length;
                phone.Device.Menu("MenuSettings");
                phone.Device.Back();
                phone.Device.Tap("nameTextView", 2);
                phone.Device.Tap("nameTextView", 2);
                player = string.Join("\n", phone.Output.ToString().Substring(mark).Split('\n').Where(line => line.StartsWith("[MediaPlayer]")));
                Assert.Matches("^\\[MediaPlayer\\] stop .*soundtrack2.m4a\\s+\\[MediaPlayer\\] play .*soundtrack2.m4a\\s+\\[MediaPlayer\\] stop .*soundtrack2.m4a$", player);
                Assert.DoesNotContain("state", player);

                mark = phone.Output.ToString().Length;
                // A tap plays the track and a 12.5 s wait lets it run before the next tap stops
                // it. Switching pages with item_icon 2, 4, 2 must then add exactly one more play
                // and one more stop.
                phone.Device.Tap("nameTextView", 2);
                Thread.Sleep(12500);
                phone.Device.Tap("nameTextView", 2);
                phone.Device.Tap("item_icon", 2);
                phone.Device.Tap("item_icon", 4);
                phone.Device.Tap("item_icon", 2);
                player = string.Join("\n", phone.Output.ToString().Substring(mark).Split('\n').Where(line => line.StartsWith("[MediaPlayer]")));
                Assert.Matches("^\\[MediaPlayer\\] play .*soundtrack2.m4a\\s+\\[MediaPlayer\\] stop .*soundtrack2.m4a\\s+\\[MediaPlayer\\] play .*soundtrack2.m4a\\s+\\[MediaPlayer\\] stop .*soundtrack2.m4a$", player);
            }
        }

        [Fact]
        public void GalleryOpensFoldersAndInsertsTheVideo()
        {
            using (var phone = new AppDevice())
            {
                // A Clips folder holding a.mp4 and a Recordings folder holding b.mp4, both copies
                // of a bundled m4a soundtrack saved under .mp4 names.
                var clips = Path.Combine(phone.Device.SdcardPath, "Dravevik", "Clips");
                Directory.CreateDirectory(clips);
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "soundtracks", "soundtrack1.m4a"), Path.Combine(clips, "a.mp4"));
                var recording = Path.Combine(phone.Device.SdcardPath, "Dravevik", "Recordings", "b.mp4");
                Directory.CreateDirectory(Path.GetDirectoryName(recording));
                File.Copy(Path.Combine(clips, "a.mp4"), recording);
                phone.Launch().Parse("Big dog", "customise_window");

                // item_icon 2 opens the gallery, whose first level lists "All Videos" and the
                // "Clips" folder.
                phone.Device.Tap("item_icon", 2);
                Assert.True(phone.Device.Wait("path_text_view"));
                Assert.Contains("path_text_view \"All Videos\"", phone.Screen);
                Assert.Contains("path_text_view \"Clips\"", phone.Screen);

                // Opening Clips and picking its only item must put a slice with that local path at
                // Slices[0] and select it.
                phone.Device.Tap("path_text_view", 2);
                Assert.True(phone.Device.Wait("type_image_view"));
                phone.Device.Item("grid_view", 0);
                var word = phone.Sequence.Words[0];
                Assert.Equal(Path.Combine(clips, "a.mp4"), word.Slices[0].LocalPath);
                Assert.Same(word.Slices[0], word.SelectedSlice);

                phone.Device.Back();
                Assert.True(phone.Device.Wait("path_text_view"));
                Assert.Contains("path_text_view \"All Videos\"", phone.Screen);

                // "All Videos" lists both files. Picking the second one puts a new slice at index
                // 0 and selects it, so the folder slice is no longer the selected one. The new
                // path may be either file, because the test does not fix their order.
                phone.Device.Tap("path_text_view", 1);
                Assert.True(phone.Device.Wait("type_image_view"));
                Assert.Contains("GridView grid_view items 2", phone.Screen);
                var folderSlice = word.Slices[0];
                phone.Device.Item("grid_view", 1);
                Assert.NotSame(folderSlice, word.SelectedSlice);
                Assert.Same(word.Slices[0], word.SelectedSlice);
                Assert.Contains(word.Slices[0].LocalPath, new[] { Path.Combine(clips, "a.mp4"), recording });
                phone.Device.Back();
                Assert.True(phone.Device.Wait("path_text_view"));

                // Leaving the gallery page and coming back must show drawer page 1 of 3 with no
                // "stopped" text.
                phone.Device.Tap("item_icon", 4);
                phone.Device.Tap("item_icon", 2);
                Assert.Contains("customise_drawer_panel page 1/3", phone.Screen);
                Assert.DoesNotContain("stopped", phone.Screen);
            }
        }

        [Fact]
        public void GalleryListsFoldersBeforeFiles()
        {
            using (var phone = new AppDevice())
            {
                // The folders are made in C, A, B order, and 20 loose clips sit beside them. The
                // listing must name A, B and C in order, all before the first file's
                // type_image_view.
                var many = Path.Combine(phone.Device.SdcardPath, "Dravevik", "Many");
                var clip = Path.Combine(AppContext.BaseDirectory, "Assets", "soundtracks", "soundtrack1.m4a");
                foreach (var folder in new[] { "C", "A", "B" })
                {
                    Directory.CreateDirectory(Path.Combine(many, folder));
                    File.Copy(clip, Path.Combine(many, folder, "x.mp4"));
                }
                for (int i = 0; i < 20; i++)
                {
                    File.Copy(clip, Path.Combine(many, i + ".mp4"));
                }
                phone.Launch().Parse("Big dog", "customise_window");

                phone.Device.Tap("item_icon", 2);
                Assert.True(phone.Device.Wait("path_text_view"));
                phone.Device.Tap("path_text_view", 2);
                Assert.True(phone.Device.Wait("type_image_view"));
                var screen = phone.Screen;
                // Takes the first index of each label in the screen dump. The array must already
                // be sorted ascending. Because order[0] must be 0 or more and later entries cannot
                // be smaller, no label may be missing, since IndexOf would return -1.
                var order = new[] { "path_text_view \"A\"", "path_text_view \"B\"", "path_text_view \"C\"", "type_image_view" }.Select(text => screen.IndexOf(text)).ToArray();
                Assert.True(order[0] >= 0 && order.SequenceEqual(order.OrderBy(index => index)), screen);
            }
        }
    }
}
