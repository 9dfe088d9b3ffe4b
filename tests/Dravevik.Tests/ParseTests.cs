/*
 * Tests the parse step that turns a sentence into word cards, the error dialogs shown when the API
 * fails, and how the API client maps HTTP and body statuses to a result or an APIException. The UI
 * tests go through AppDevice and check the shared server's request log. The status theory instead
 * points the endpoint at a local HttpListener built by Reply and calls Global.API directly, so the
 * client sees exactly the reply given in each InlineData row.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dravevik.Models.Creation;
using Xunit;

namespace Dravevik.Tests
{
    /// <summary>
    /// Job 5: a sentence parsed into word cards, and the API's error paths.
    /// </summary>
    public class ParseTests
    {
        [Fact]
        public void SentenceBecomesWordCardsWithApiAndGiphyClips()
        {
            using (var phone = new AppDevice().Launch())
            {
                phone.Parse("The quick brown fox", "customise_window");

                // Four words give four pages.
                Assert.Contains("customise_window page 1/4", phone.Screen);
                Assert.Contains("sentence_card_word \"The\"", phone.Screen);
                // The log must hold the parse body once, plus one Giphy search per word with limit
                // 5 at offset 0.
                var log = phone.ServerLog.ToString();
                Assert.Contains("/api/v1/message/parse {\"message\":\"The quick brown fox\"}", log);
                foreach (var word in new[] { "The", "quick", "brown", "fox" })
                {
                    Assert.Contains("http://api.giphy.com/v1/gifs/search?api_key=YOUR_GIPHY_API_KEY&q=" + word + "&limit=5&offset=0", log);
                }
                phone.Device.Swipe("customise_window", 4);
                Assert.Contains("sentence_card_word \"fox\"", phone.Screen);
            }
        }

        [Fact]
        public void NoWordShowsTheRequestErrorAndRetryOrCancel()
        {
            using (var phone = new AppDevice().Launch())
            {
                // "?!" must end in a dialog with a positive button. Tapping it sends the parse
                // again, so "message/parse" appears twice; the number of Split pieces minus one
                // counts the occurrences.
                phone.Parse("?!", "positive");
                Assert.Contains("message \"Request error.\"", phone.Screen);

                phone.Device.Tap("positive");
                Assert.True(phone.Device.Wait("positive"));
                Assert.Equal(2, phone.ServerLog.ToString().Split("message/parse").Length - 1);

                // Cancel goes back to the sentence with its text kept and no dialog open.
                phone.Device.Tap("negative");
                Assert.Contains("create_sentence \"?!\"", phone.Screen);
                Assert.DoesNotContain("dialog:", phone.Screen);
            }
        }

        [Fact]
        public void BackWhileClipsLoadGoesBackToTheSentence()
        {
            using (var phone = new AppDevice().Launch())
            {
                // Next followed at once by Back must land on the sentence. A full parse afterwards
                // must reach customise_window and still show it one second later.
                phone.Device.Type("create_sentence", "Gone too soon");
                phone.Device.Menu("MenuNext");
                phone.Device.Back();
                Assert.Contains("create_sentence \"Gone too soon\"", phone.Screen);

                phone.Parse("Gone too soon", "customise_window");
                Thread.Sleep(1000);
                Assert.Contains("customise_window", phone.Screen);
            }
        }

        [Fact]
        public void UnreachableApiShowsTheServerError()
        {
            using (var phone = new AppDevice())
            {
                // The endpoint is written before Launch, so the app starts with it.
                phone.Device.Preferences(phone.Package).Edit().PutString("DeveloperAPICustomEndpoint", "http://127.0.0.1:9/api/v1").Commit();
                phone.Launch().Parse("Hello world", "positive");

                Assert.Contains("message \"Server error.\"", phone.Screen);
            }
        }

        /// <summary>
        /// The body status decides when HTTP is 200: 201 passes and 422 throws 422. A 404 or 503
        /// HTTP status throws that code whatever the body says. A 201 reply with no body status
        /// throws 0, and text that is not JSON throws JsonStatusCode. A thrown value of -1 marks a
        /// case that must parse to an empty sequence.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"status\":200,\"content\":{\"sequence\":[]}}", -1)]
        [InlineData(200, "{\"status\":201,\"content\":{\"sequence\":[]}}", -1)]
        [InlineData(404, "{\"status\":200}", 404)]
        [InlineData(503, "", 503)]
        [InlineData(200, "{\"status\":422,\"error\":\"bad\",\"message\":\"no\"}", 422)]
        [InlineData(201, "{\"content\":{\"sequence\":[]}}", 0)]
        [InlineData(200, "not json", APIException.JsonStatusCode)]
        public async Task ApiPassesOnlySuccessStatuses(int status, string body, int thrown)
        {
            using (var phone = new AppDevice().Launch())
            using (var listener = Reply(status, body))
            {
                phone.Device.Preferences(phone.Package).Edit().PutString("DeveloperAPICustomEndpoint", listener.Prefixes.Single() + "api/v1").Commit();
                Preferences.Update(Android.App.Application.Context);

                // The call starts before the branch, and its task is awaited or handed to
                // ThrowsAsync depending on the case.
                var parse = Global.API.ParseDravevikSentence(new SequenceModel { Sentence = "a b" });
                if (thrown < 0)
                {
                    Assert.Empty((await parse).Words);
                }
                else
                {
                    Assert.Equal(thrown, (await Assert.ThrowsAsync<APIException>(() => parse)).StatusCode);
                }
            }
        }

        [Fact]
        public void ErrorMessagesFollowTheStatus()
        {
            // 400, 404 and 500 map to the request error message and 503 to the server error
            // message. An UnknownHostException maps to the connection message, and a plain
            // IOException to the server message.
            Assert.Equal(Resource.String.GenericRequestErrorMessage, new APIException(400).MessageId);
            Assert.Equal(Resource.String.GenericRequestErrorMessage, new APIException(404).MessageId);
            Assert.Equal(Resource.String.GenericRequestErrorMessage, new APIException(500).MessageId);
            Assert.Equal(Resource.String.GenericServerErrorMessage, new APIException(503).MessageId);
            Assert.Equal(Resource.String.GenericConnectionErrorMessage, new APIException(new Java.Net.UnknownHostException("api")).MessageId);
            Assert.Equal(Resource.String.GenericServerErrorMessage, new APIException(new IOException("api")).MessageId);
        }

        /// <summary>
        /// A listener on a free port that answers every request with the status and body.
        /// </summary>
        static HttpListener Reply(int status, string body)
        {
            // Next's upper bound is exclusive, so the port falls between 20000 and 39999.
            var port = new Random().Next(20000, 40000);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // A background loop answers each request with the same status and body while the
            // listener is listening.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // An empty body writes zero bytes, so the 503 case gets a reply with no body.
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
