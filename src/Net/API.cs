/*
 * Posts JSON bodies to the configured API endpoint and turns the replies into models. Both public
 * methods build a body, await Post, and hand the reply's Content to a converter, timing the
 * conversion with Benchmark. Post either returns a deserialized response or throws APIException,
 * so the converters only ever see replies that Post accepted.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dravevik.Data;
using Dravevik.Models.Creation;
using Dravevik.Utils;

namespace Dravevik.Net
{
    public class API
    {
        public API()
        {
        }

        /// <summary>
        /// Read from Preferences on each access, so a changed endpoint applies to the next request.
        /// </summary>
        public string Endpoint => Preferences.APIEndpoint;

        public static string[] Endpoints = {
            // Production
            "https://api.prod.videochat.example/api/v1",

            // Staging
            "https://api.pp.videochat.example/api/v1",

            // Development
            "https://api.cs.videochat.example/api/v1"
        };

        public async Task<SequenceModel> ParseDravevikSentence(SequenceModel sequence)
        {
            var json = new JObject();
            json.Add("message", sequence.Sentence);
            // Post throws on any failure, so the lines below run only for an accepted reply.
            var response = await Post("/message/parse", json.ToString(Formatting.None));

            Benchmark.Start("Parse Sequence");
            var converter = new SequenceConverter(sequence);
            converter.ReadFromJSON(response.Content);
            Benchmark.Finish("Parse Sequence");

            return converter.Content;
        }

        public async Task<List<SliceModel>> FetchMoreSlices(
            WordModel word, List<SliceModel> slices)
        {
            var fetchedSlices = new List<SliceModel>();

            // When word or slices is null, no request is sent and an empty list is returned.
            if (word != null && slices != null)
            {
                var json = new JObject();
                json.Add("word", word.Text);
                // Only remote-video slices are excluded, by lowercased id. Null entries are
                // skipped.
                json.Add("exclude", JArray.FromObject(slices
                    .Where(slice => slice != null && slice.Type == SliceModel.SliceType.RemoteVideo)
                    .Select(slice => slice.Id.ToLower())));
                var response = await Post("/slices/more", json.ToString(Formatting.None));

                if (response.Content != null)
                {
                    Benchmark.Start("Fetch More Slices");
                    // The content must be a JSON array of objects. Any other shape throws
                    // InvalidCastException here or in the loop.
                    var results = (JArray) response.Content;

                    for (var i = 0; i < results.Count; i++)
                    {
                        var obj = (JObject) results[i];
                        var converter = new SliceConverter();

                        converter.ReadFromJSON(obj);
                        fetchedSlices.Add(converter.Content);
                    }
                    Benchmark.Finish("Fetch More Slices");
                }
            }

            return fetchedSlices;
        }

        private async Task<APIResponse> Post(string path, String data)
        {
            var body = new StringContent(data);
            
            var result = new APIResponse();
            // This stays 0 after a successful HTTP reply. The body's own Status must then supply
            // 200 or 201, or the check below throws.
            var status = 0;

            var client = new HttpClient();
            HttpResponseMessage response;
            try
            {
                response = await client.PostAsync(Endpoint + path, body);
            }
            catch (HttpRequestException e)
            {
                throw new APIException(e);
            }

            if (response.IsSuccessStatusCode == false)
            {
                // On an HTTP error the body is not read, so result.Status stays 0 and this HTTP
                // code is the one thrown.
                status = (int)response.StatusCode;
            }
            else
            {
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    if (stream != null)
                    {
                        Console.WriteLine("HTTP Response size: {0} bytes", stream.Length);
                        result = new ResponseDeserializer().Deserialize(stream);
                    }
                }
            }

            // A nonzero status from the body overrides the HTTP one. For example, an HTTP 200
            // reply whose body says 404 throws APIException(404).
            if(result.Status != 0)
                status = result.Status;
            if (status != 200 && status != 201)
                throw new APIException(status);

            return result;
        }
    }
}
