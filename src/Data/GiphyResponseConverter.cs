/*
 * Fills an APIResponse from a Giphy JSON reply by taking the message and status from "meta" and
 * the raw "data" token as content. A field that is absent or JSON null leaves the existing value
 * untouched. Writing JSON is not supported.
 */
using System;
using Newtonsoft.Json.Linq;
using Dravevik.Net;

namespace Dravevik.Data
{
	public class GiphyResponseConverter : BaseConverter<APIResponse>
	{
		public GiphyResponseConverter()
		{
		}

		public GiphyResponseConverter(APIResponse response) : base(response)
		{
		}

		public override void ReadFromJSON(JToken json)
		{
			if (json["meta"] != null && json["meta"].HasValues)
			{
				JToken _meta = json["meta"];
				
				if (_meta["msg"] != null && _meta["msg"].Type != JTokenType.Null)
				{
					_content.Message = _meta["msg"].ToString();
				}
				if (_meta["status"] != null && _meta["status"].Type != JTokenType.Null)
				{
					// The status is parsed from its string form, so a non-numeric value makes
					// Int32.Parse throw.
					_content.Status = Int32.Parse(_meta["status"].ToString());
				}
			}
			if (json["data"] != null && json["data"].HasValues)
			{
				// The token is stored unparsed; the caller decides whether it is an array.
				_content.Content = json["data"];
			}
		}

		public override void WriteToJSON(JToken json)
		{
			throw new NotImplementedException();
		}
	}
}
