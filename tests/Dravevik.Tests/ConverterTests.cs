/*
 * Feeds hand-built JSON replies to the converters and checks the models they fill: a creation
 * sequence with its words and slices, a single slice, and three kinds of response. Each test
 * builds a converter, calls ReadFromJSON with a parsed token and then reads Content, with no
 * device or server involved.
 */
using Dravevik.Data;
using Dravevik.Models.Creation;
using Dravevik.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dravevik.Tests
{
    /// <summary>
    /// What the converters read from the API's, Giphy's and Google's replies.
    /// </summary>
    public class ConverterTests
    {
        const string Media = "{\"server_url\":\"http://s\",\"low.mp4\":{\"url\":\"/l.mp4\"},\"high.mp4\":{\"url\":\"/h.mp4\"},\"thumbnail.jpg\":{\"url\":\"/t.jpg\"}}";

        [Fact]
        public void SequenceKeepsWordsNotSpacersAndSumsDurations()
        {
            // Three entries, and the middle one is a spacer. Duration must be 1.5 + 2 = 3.5 from
            // the two words, not the meta total_duration of 9. FadeBegin must be 3, which is 3.5
            // minus the 0.5 fadeout_duration, not the meta fadeout_start of 8.
            var json = JToken.Parse("{\"meta\":{\"total_duration\":9,\"fadeout_start\":8,\"fadeout_duration\":0.5},\"sequence\":["
                + "{\"word\":\"Hi\",\"duration\":1.5,\"type\":\"text\",\"result\":{\"id\":\"Word::hi\",\"slices\":[{\"id\":\"s1\",\"media\":" + Media + "}]}},"
                + "{\"word\":\" \",\"duration\":0.25,\"type\":\"spacer\"},"
                + "{\"word\":\"you\",\"duration\":2,\"type\":\"video\",\"result\":{\"id\":\"Word::title::-\",\"slices\":[]}}]}");
            var converter = new SequenceConverter(new SequenceModel());
            converter.ReadFromJSON(json);
            var sequence = converter.Content;

            Assert.Equal(new[] { "Hi", "you" }, sequence.Words.ConvertAll(word => word.Text));
            // The first word says "text" in the JSON, yet it is expected to come out as a Video
            // word.
            Assert.Equal(WordModel.WordType.Video, sequence.Words[0].Type);
            Assert.Equal(3.5f, sequence.Duration);
            Assert.Equal(3f, sequence.FadeBegin);
            Assert.Equal("http://s/l.mp4", sequence.Words[0].SelectedSlice.VideoSDUrl);
            // The "Word::title::-" id must keep its "Word::title::" prefix but get a different
            // tail.
            Assert.StartsWith("Word::title::", sequence.Words[1].Id);
            Assert.NotEqual("Word::title::-", sequence.Words[1].Id);
        }

        [Fact]
        public void SliceReadsItsMediaPaths()
        {
            var converter = new SliceConverter();
            converter.ReadFromJSON(JToken.Parse("{\"id\":\"s2\",\"media\":" + Media + "}"));

            Assert.Equal("s2", converter.Content.Id);
            Assert.Equal("http://s/h.mp4", converter.Content.VideoHDUrl);
            Assert.Equal("http://s/t.jpg", converter.Content.ThumbnailUrl);
            Assert.Null(converter.Content.ScreenshotPath);
        }

        [Fact]
        public void ResponsesReadStatusMessageAndContent()
        {
            var api = new ResponseConverter();
            // API replies keep status, error, message and content at the top level, and a null
            // content stays null.
            api.ReadFromJSON(JToken.Parse("{\"status\":400,\"error\":\"no_words\",\"message\":\"No word\",\"content\":null}"));
            Assert.Equal(400, api.Content.Status);
            Assert.Equal("no_words", api.Content.Error);
            Assert.Equal("No word", api.Content.Message);
            Assert.Null(api.Content.Content);

            var giphy = new GiphyResponseConverter();
            // Giphy nests its status under meta and its items under data, and the items come
            // through as Content tokens.
            giphy.ReadFromJSON(JToken.Parse("{\"data\":[{\"id\":\"g\"}],\"meta\":{\"status\":200,\"msg\":\"OK\"}}"));
            Assert.Equal(200, giphy.Content.Status);
            Assert.Equal("g", (string)giphy.Content.Content[0]["id"]);

            var google = new YouTubeResponseConverter();
            // A Google error reply carries code and message under error, and these become Status
            // and Message.
            google.ReadFromJSON(JToken.Parse("{\"error\":{\"code\":403,\"message\":\"Forbidden\"}}"));
            Assert.Equal(403, google.Content.Status);
            Assert.Equal("Forbidden", google.Content.Message);
        }
    }
}
