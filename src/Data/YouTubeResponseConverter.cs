/*
 * Works on the _content it inherits from BaseConverter, setting fields in place. Any field whose
 * key is absent, null or empty is left as it was.
 */
using System;
using Newtonsoft.Json.Linq;
using Dravevik.Net;

namespace Dravevik.Data
{
	/// <summary>
	/// Reads Google API replies: the content under data, and an error's code and message.
	/// </summary>
	public class YouTubeResponseConverter : BaseConverter<APIResponse>
	{
		public YouTubeResponseConverter()
		{
		}

		public YouTubeResponseConverter(APIResponse response) : base(response)
		{
		}

		public override void ReadFromJSON(JToken json)
		{
			if (json["error"] != null && json["error"].HasValues)
			{
				JToken _error = json["error"];

				if (_error["message"] != null && _error["message"].Type != JTokenType.Null)
				{
					_content.Message = _error["message"].ToString();
					_content.Error = _content.Message;
				}
				if (_error["code"] != null && _error["code"].Type != JTokenType.Null)
				{
					// Int32.Parse throws on a code that is not a plain integer; a code of 404
					// becomes Status 404.
					_content.Status = Int32.Parse(_error["code"].ToString());
				}
			}
			// Checked apart from error, so a reply carrying both keeps its error fields and still
			// gets Content.
			if (json["data"] != null && json["data"].HasValues)
			{
				_content.Content = json["data"];
			}
		}

		public override void WriteToJSON(JToken json)
		{
			throw new NotImplementedException();
		}
	}
}
