/*
 * Drives the app on an emulated phone through its first screens, asserting on a text dump of the
 * screen and on the app log. Each test builds an AppDevice, launches it and then sends swipes,
 * taps, typing, Back presses and links through its Device. The tour tests check that the tour is
 * shown until the user finishes or leaves it, and that this choice persists in the device folder
 * across a power-off. The create tests check the character counter, the Next menu item, the leave
 * dialog and deep links into the create screen.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Dravevik.Tests
{
    /// <summary>
    /// Jobs 1 to 4: start, tour, writing a sentence and the deep link.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsTourAndSecondGoesStraightToCreate()
        {
            // The phone is disposed in the finally below instead of a using block, because its
            // folder must outlive its power-off and be reused by a second device.
            var phone = new AppDevice(learnedTour: false);
            try
            {
                phone.Launch();
                Assert.Contains("== TourActivity", phone.Screen);
                Assert.Contains("TitleTextView \"Tour title 1\"", phone.Screen);
                // The cache must sit under the device folder in data, then the app package, then
                // cache.
                Assert.Equal(Path.Combine(phone.Folder, "data", phone.Package, "cache"), Global.Cache.StoragePath);

                // Swiping the pager to index 3 must show tour title 3 and the 3/5 page indicator.
                phone.Device.Swipe("ViewPager", 3);
                Assert.Contains("TitleTextView \"Tour title 3\"", phone.Screen);
                Assert.Contains("page 3/5", phone.Screen);

                phone.Device.Tap("GetStartedButton");
                Assert.Contains("== CreateActivity \"Create yours\"", phone.Screen);
                Assert.Contains("finished TourActivity result Ok", phone.Log.ToString());
                phone.PowerOff();

                // A fresh device on the same folder, again built with learnedTour false, skips the
                // tour, so finishing the tour is stored in that folder.
                using (var again = new AppDevice(learnedTour: false, folder: phone.Folder).Launch())
                {
                    Assert.StartsWith("== CreateActivity", again.Screen);
                }
            }
            finally
            {
                phone.Dispose();
            }
        }

        [Fact]
        public void BackOnTheTourReturnsCanceledAndMarksItLearned()
        {
            using (var phone = new AppDevice(learnedTour: false).Launch())
            {
                phone.Device.Back();

                Assert.Contains("finished TourActivity result Canceled", phone.Log.ToString());
                Assert.StartsWith("== CreateActivity", phone.Screen);
                // Leaving by Back also sets the UserLearnedTour preference, so the tour is not
                // shown on the next start.
                Assert.True(phone.Device.Preferences(phone.Package).GetBoolean("UserLearnedTour", false));
            }
        }

        [Fact]
        public void CountAndNextFollowTheSentenceLength()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Device.Type("create_sentence", "Hello world");
                // "Hello world" is 11 characters, and 11 of 300 is about 3.7 percent, which the
                // progress bar shows as 3 of 100.
                Assert.Contains("create_character_count \"11/300\"", phone.Screen);
                Assert.Contains("create_character_progress progress 3/100", phone.Screen);
                Assert.Contains("[MenuNext \"Next\"]", phone.Screen);

                // A single character turns Next off, so one character is too short to go on.
                phone.Device.Type("create_sentence", "H");
                Assert.Contains("[MenuNext \"Next\" disabled]", phone.Screen);

                phone.Device.Type("create_sentence", new string('a', 301));
                Assert.Contains("create_character_overflow", phone.Screen);
                Assert.Contains("[MenuNext \"Next\" disabled]", phone.Screen);

                // Leading and trailing spaces are not counted: "  ab  " counts as 2, clears the
                // overflow mark and turns Next back on.
                phone.Device.Type("create_sentence", "  ab  ");
                Assert.Contains("create_character_count \"2/300\"", phone.Screen);
                Assert.DoesNotContain("create_character_overflow", phone.Screen);
                Assert.Contains("[MenuNext \"Next\"]", phone.Screen);
            }
        }

        [Fact]
        public void BackWithTextAsksBeforeLeaving()
        {
            using (var phone = new AppDevice().Launch())
            {
                // With an empty sentence, Back leaves straight for the home screen without a
                // dialog.
                phone.Device.Back();
                Assert.Contains("== Home screen", phone.Screen);
            }
            using (var phone = new AppDevice().Launch())
            {
                phone.Device.Type("create_sentence", "Hello");
                phone.Device.Back();
                Assert.Contains("dialog:", phone.Screen);

                // Negative keeps the user on the create screen with the text; positive confirms
                // leaving.
                phone.Device.Tap("negative");
                Assert.DoesNotContain("dialog:", phone.Screen);
                Assert.StartsWith("== CreateActivity", phone.Screen);

                phone.Device.Back();
                phone.Device.Tap("positive");
                Assert.Contains("== Home screen", phone.Screen);
            }
        }

        [Fact]
        public void DeepLinkOpensTheCreateScreenWithItsText()
        {
            using (var phone = new AppDevice().Launch())
            {
                // %20 decodes to a space, so the sentence becomes "Hi there", 8 characters.
                phone.Device.Open("dravevik-messenger://create?s=Hi%20there");

                Assert.Contains("create_sentence \"Hi there\"", phone.Screen);
                Assert.Contains("create_character_count \"8/300\"", phone.Screen);
                // The link adds a second activity on top of the create screen already open.
                Assert.Equal(2, phone.Device.Activities.Count);

                phone.Device.Type("create_sentence", "Hi there again");
                phone.Device.Menu("MenuSettings");
                // Coming back from settings must keep the edited text.
                phone.Device.Back();
                Assert.Contains("create_sentence \"Hi there again\"", phone.Screen);

                // A link without the s parameter opens another, empty create screen, raising the
                // activity count to 3.
                phone.Device.Open("dravevik-messenger://create");
                Assert.Contains("create_character_count \"0/300\"", phone.Screen);
                Assert.Equal(3, phone.Device.Activities.Count);
            }
        }
    }
}
