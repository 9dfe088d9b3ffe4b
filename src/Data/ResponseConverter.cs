using System;

using Newtonsoft.Json.Linq;

using Dravevik.Net;
using Dravevik.Models.Creation;


namespace Dravevik.Data
{
    /// <summary>
    /// Response Converter for serialising and deserialising to the DRAVEVIK API format.
    /// </summary>
    public class ResponseConverter : BaseConverter<APIResponse>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResponseConverter() : base()
        {
        }

        /// <summary>
        /// Construct using provided model.
        /// </summary>
        /// <param name="response">Response.</param>
        public ResponseConverter(APIResponse response) : base(response)
        {
        }

        /// <summary>
        /// Reads from json.
        /// </summary>
        /// <param name="json">Json.</param>
        public override void ReadFromJSON(JToken json)
        {
            // Each field is copied only when its key is present and not JSON null, so absent keys
            // leave earlier model values untouched. int.Parse throws FormatException if status is
            // not an integer.
            if ((json["status"] != null) && (json["status"].Type != JTokenType.Null))
            {
                _content.Status = int.Parse(json["status"].ToString());
            }
            if ((json["error"] != null) && (json["error"].Type != JTokenType.Null))
            {
                _content.Error = json["error"].ToString();
            }
            if ((json["message"] != null) && (json["message"].Type != JTokenType.Null))
            {
                _content.Message = json["message"].ToString();
            }
            // HasValues is false for scalars and for an empty object or array, so those leave
            // Content unchanged.
            if ((json["content"] != null) && (json["content"].HasValues))
            {
                _content.Content = json["content"];
            }
        }

        public override void WriteToJSON(JToken json)
        {
            throw new NotSupportedException();
        }
    }
}
