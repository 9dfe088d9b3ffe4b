using System;
using System.Collections.Generic;
using System.IO;
using Android.Graphics;
using Dravevik.Models.Creation;

namespace Dravevik.Utils
{
	public static class FontHelper
	{
		private static readonly List<FontModel> __fonts = new List<FontModel>();
		private static readonly Dictionary<Guid, Typeface> __typefaces = new Dictionary<Guid, Typeface>();

		/// <summary>
		/// Pulls the list of fonts defined in the arrays resource and matches them up with their GUID and path,
		/// as SoundtrackHelper does for soundtracks.
		/// </summary>
		public static List<FontModel> Fonts
		{
			get
			{
				if (__fonts.Count == 0)
				{
					string[] ids = Android.App.Application.Context.Resources.GetStringArray(Resource.Array.font_ids);
					string[] titles = Android.App.Application.Context.Resources.GetStringArray(Resource.Array.font_titles);
					string[] paths = Android.App.Application.Context.Resources.GetStringArray(Resource.Array.font_paths);

					for (int i = 0; i < ids.Length; i++)
					{
						FontModel font = new FontModel();
						font.Id = Guid.Parse(ids[i]);
						font.Name = titles[i];
						font.Path = paths[i];

						__fonts.Add(font);
					}
				}

				return __fonts;
			}
		}

		/// <summary>
		/// The font's typeface from its asset, made once for each font.
		/// </summary>
		public static Typeface GetFontTypeface(FontModel font)
		{
			lock (__typefaces)
			{
				Typeface typeface;
				if (!__typefaces.TryGetValue(font.Id, out typeface))
				{
					typeface = Typeface.CreateFromAsset(Android.App.Application.Context.Assets, GetFontPath(font));
					__typefaces[font.Id] = typeface;
				}
				return typeface;
			}
		}

		public static string GetFontPath(FontModel font)
		{
			return Path.Combine("fonts", font.Path);
		}

		/// <summary>
		/// The scale of a word's text by its length: whole up to a medium word, smaller past
		/// medium, long and very long words.
		/// </summary>
		public static float GetFontSize(string word)
		{
			int length = word == null ? 0 : word.Length;

			if (length >= Constants.WordVeryLong)
			{
				return (float) Constants.WordMedium / Constants.SentenceMaximumWordLength;
			}
			if (length >= Constants.WordLong)
			{
				return (float) Constants.WordMedium / Constants.WordVeryLong;
			}
			if (length >= Constants.WordMedium)
			{
				return (float) Constants.WordMedium / Constants.WordLong;
			}
			return 1f;
		}
	}
}
