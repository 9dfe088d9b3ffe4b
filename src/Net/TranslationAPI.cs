/*
 * Provides a translation endpoint and a GET helper that sends a request, parses a successful body
 * with YouTubeResponseConverter, and throws WebException on any other status.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Dravevik.Data;
using Dravevik.Models.Creation;
using Dravevik.Utils;

namespace Dravevik.Net
{

    public class TranslationAPI
    {
        public string Endpoint
        {
            get { return "https://www.googleapis.com/language/translate/v2"; }
        }

        public Task<SequenceModel> FetchTranslation(SequenceModel sequence)
        {
            return null;
        }

        private async Task<APIResponse> Get(string data)
        {
            StringBuilder _path = new StringBuilder();
            // The request URL is the endpoint alone; the data argument is not added to it.
            _path.Append(Endpoint);

            using (var _client = new HttpClient())
            {
                // The header asks the server to treat the request as a GET.
                _client.DefaultRequestHeaders.Add("X-HTTP-Method-Override", "GET");

                HttpResponseMessage _response = await _client.GetAsync(_path.ToString()).ConfigureAwait(false);
                if (_response.IsSuccessStatusCode)
                {
                    using (var _stream = await _response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        return new APIResponse(new YouTubeResponseConverter(), _stream).Result;
                    }
                }
                throw new WebException(_response.StatusCode.ToString());
            }
        }
    }
}
