using Newtonsoft.Json.Linq;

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

        public int Status { get; set; }
        public string Error { get; set; }
        public string Message { get; set; }
        public JToken Content { get; set; }
    }
}
