/*
 * Fills the base converter's SliceModel from a single slice object of the API. The id is required,
 * and the server URL plus the optional SD and HD video, thumbnail and screenshot URLs come from
 * its "media" object. Reading is the only direction supported; WriteToJSON throws
 * NotSupportedException.
 */
using System;
using System.Linq;

using Newtonsoft.Json.Linq;

using Dravevik.Net;
using Dravevik.Models.Creation;


namespace Dravevik.Data
{
    /// <summary>
    /// Slice Converter for serialising and deserialising slices to DRAVEVIK API format.
    /// </summary>
    public class SliceConverter : BaseConverter<SliceModel>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SliceConverter() : base()
        {
        }

        /// <summary>
        /// Construct using provided model.
        /// </summary>
        /// <param name="slice">Slice.</param>
        public SliceConverter(SliceModel slice) : base(slice)
        {
        }

        /// <summary>
        /// Reads from json.
        /// </summary>
        /// <param name="json">Json.</param>
        public override void ReadFromJSON(JToken json)
        {
            // The id is read unconditionally, so a slice without "id" throws when ToString is
            // called on null.
            _content.Id = json["id"].ToString();
            if ((json["media"] != null) && json["media"].HasValues)
            {
                JObject media = (JObject)json["media"];
                // Within media, server_url is required in the same way. Each file variant below is
                // optional and is set only when its object has values, from that object's "url".
                _content.ServerEndpoint = media["server_url"].ToString();
                if ((media["high.mp4"] != null) && media["high.mp4"].HasValues)
                {
                    _content.VideoHDPath = media["high.mp4"]["url"].ToString();
                }
                if ((media["low.mp4"] != null) && media["low.mp4"].HasValues)
                {
                    _content.VideoSDPath = media["low.mp4"]["url"].ToString();
                }
                if ((media["thumbnail.jpg"] != null) && media["thumbnail.jpg"].HasValues)
                {
                    _content.ThumbnailPath = media["thumbnail.jpg"]["url"].ToString();
                }
                if ((media["screenshot.jpg"] != null) && media["screenshot.jpg"].HasValues)
                {
                    _content.ScreenshotPath = media["screenshot.jpg"]["url"].ToString();
                }
            }
        }

        public override void WriteToJSON(JToken json)
        {
            throw new NotSupportedException();
        }
    }
}
