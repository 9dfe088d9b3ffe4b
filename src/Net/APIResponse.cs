using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dravevik.Data;

namespace Dravevik.Net
{
    /// <summary>
    /// Deserialized body of a web service reply; Status 0 means the body gave no status.
    /// </summary>
    public class APIResponse
    {
        public APIResponse()
        {
        }

        /// <summary>
        /// Reads a reply body through the converter; Result is what the converter read. A body
        /// that is not JSON raises APIException with the JSON status.
        /// </summary>
        public APIResponse(BaseConverter<APIResponse> converter, Stream stream)
        {
            try
            {
                using (var reader = new JsonTextReader(new StreamReader(stream)))
                {
                    converter.ReadFromJSON(JToken.ReadFrom(reader));
                }
            }
            catch (JsonException e)
            {
                throw new APIException(APIException.JsonStatusCode, e);
            }
            Result = converter.Content;
        }

        public APIResponse Result { get; private set; }

        public int Status { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public JToken Content { get; set; }
    }
}

namespace Dravevik.Net
{
    /// <summary>
    /// Reads the app's API replies.
    /// </summary>
    public class ResponseDeserializer
    {
        public APIResponse Deserialize(Stream stream)
        {
            return new APIResponse(new ResponseConverter(), stream).Result;
        }
    }
}
