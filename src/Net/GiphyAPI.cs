/*
 * Searches Giphy for clips that match a word and turns each result into a SliceModel.
 * FetchMoreSlices builds the query and calls Get. Get sends an HTTP GET, passes the body through
 * GiphyResponseConverter, and throws WebException on a non-success status. Every media URL is
 * split at its first '/' into a server part and a path part.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Database;
using Android.Provider;
using Newtonsoft.Json.Linq;
using Dravevik.Data;
using Dravevik.Models.Creation;
using Dravevik.Utils;

namespace Dravevik.Net
{

    public class GiphyAPI
    {
        public string Endpoint
        {
            get { return "http://api.giphy.com/v1"; }
        }

        public string Token
        {
            get { return "YOUR_GIPHY_API_KEY"; }
        }

        public async Task<List<SliceModel>> FetchMoreSlices(WordModel word, int offset)
        {
            List<SliceModel> _slices = new List<SliceModel>();

            if (word != null)
            {
				// The word is reduced to letters, digits, spaces and hyphens, so "don't!" becomes
				// "dont". The limit is fixed at 5, and offset pages through the results.
				APIResponse _apiResponse = await Get("/gifs/search", string.Format("q={0}&limit={1}&offset={2}",
                    new Regex("[^a-zA-Z0-9 -]").Replace(word.Text, string.Empty), 5, offset));

				Benchmark.Start("Fetch More Giphys");
				JArray _data = _apiResponse.Content as JArray;

				if (_data != null && _data.Count > 0)
				{
					for (int c = 0; c < _data.Count; c++)
					{
						JObject _object = (JObject) _data[c];
						SliceModel _slice = new SliceModel();
						_slice.Id = _object["id"].ToString();
						_slice.Type = SliceModel.SliceType.GiphyVideo;
					   
						JObject _original = _object["images"]["original"] as JObject;
						if (_original != null)
						{
							string _url = _original["mp4"].ToString();
							string _thumbnail = _original["url"].ToString();
						   
							if (string.IsNullOrEmpty(_url)) _url = _thumbnail;
						   
							if (!string.IsNullOrEmpty(_url))
							{
								_slice.ServerEndpoint = _url.Substring(0, _url.IndexOf('/'));
								_slice.VideoHDPath = _url.Substring(_url.IndexOf('/'));
								_slice.VideoSDPath = _url.Substring(_url.IndexOf('/'));
							}
						   
							if (!string.IsNullOrEmpty(_thumbnail))
							{
								_slice.ThumbnailPath = _thumbnail.Substring(_thumbnail.IndexOf('/'));
							}
						   
							// The frame count is divided by 30, so 45 frames gives a Duration of
							// 1.5.
							_slice.Duration = int.Parse(_original["frames"].ToString()) / 30.0f;
						   
						}
					   
						// The still renditions are checked in this order and each one overwrites
						// ThumbnailPath, so fixed_width_small wins when present. The endpoint is
						// replaced only if one was already set.
						JObject _originalStill = _object["images"]["original_still"] as JObject;
						if (_originalStill != null && _originalStill["url"].ToString() != string.Empty)
						{
							string _thumbnail = _originalStill["url"].ToString();
							if (_slice.ServerEndpoint != null)
							{
								_slice.ServerEndpoint = _thumbnail.Substring(0, _thumbnail.IndexOf('/'));
							}
							_slice.ThumbnailPath = _thumbnail.Substring(_thumbnail.IndexOf('/'));
						}
					   
						JObject _downsizedStill = _object["images"]["downsized_still"] as JObject;
						if (_downsizedStill != null && _downsizedStill["url"].ToString() != string.Empty)
						{
							string _thumbnail = _downsizedStill["url"].ToString();
							if (_slice.ServerEndpoint != null)
							{
								_slice.ServerEndpoint = _thumbnail.Substring(0, _thumbnail.IndexOf('/'));
							}
							_slice.ThumbnailPath = _thumbnail.Substring(_thumbnail.IndexOf('/'));
						}
					   
						JObject _fixedWidthSmall = _object["images"]["fixed_width_small"] as JObject;
						if (_fixedWidthSmall != null && _fixedWidthSmall["url"].ToString() != string.Empty)
						{
							string _thumbnail = _fixedWidthSmall["url"].ToString();
							if (_slice.ServerEndpoint != null)
							{
								_slice.ServerEndpoint = _thumbnail.Substring(0, _thumbnail.IndexOf('/'));
							}
							_slice.ThumbnailPath = _thumbnail.Substring(_thumbnail.IndexOf('/'));
						}
					   
						// Items without a usable video URL are dropped, so fewer than five slices
						// may come back.
						if (_slice.ServerEndpoint != null && _slice.VideoSDPath != null)
						{
							_slices.Add(_slice);
						}
					}
				}
				Benchmark.Finish("Fetch More Giphys");
            }

            return _slices;
        }

        private async Task<APIResponse> Get(string path, string data)
        {
            StringBuilder _path = new StringBuilder();
            _path.Append(Endpoint);
            _path.Append(path);
            _path.Append("?api_key=" + Token);
            // Extra query text follows the api_key parameter, joined with '&'.
            if (data != null) _path.Append("&" + data);
					
            using (var _client = new HttpClient())
            {
                // ConfigureAwait(false) lets the continuations run on any thread instead of
                // returning to the caller's context.
                var _response = await _client.GetAsync(_path.ToString()).ConfigureAwait(false);
                if (_response.IsSuccessStatusCode)
                {
					using (Stream _stream = await _response.Content.ReadAsStreamAsync().ConfigureAwait(false))
					{
						// The converter reads the stream fully before the using block disposes it.
						return new APIResponse(new GiphyResponseConverter(), _stream).Result;
					}
                }
                throw new WebException(_response.StatusCode.ToString());
            }
        }
    }
}
