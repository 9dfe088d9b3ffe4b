using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Dravevik.Models.Creation;

namespace Dravevik.Utils
{
	public static class SoundtrackHelper
	{
		private static readonly List<SoundtrackModel> __soundtracks = new List<SoundtrackModel>();

		/// <summary>
		/// Pulls the list of soundtracks defined in the strings.xml and matches them up with their GUID and path
		/// </summary>
		public static List<SoundtrackModel> Soundtracks
		{
			get
			{
				// The list is filled once, on the first read that finds it empty; if the ids array
				// is empty it stays empty and every read retries.
				if (__soundtracks.Count == 0)
				{
					// Soundtrack arrays should all be the same length, this gets all three of them from the resources
					string[] ids = Android.App.Application.Context.Resources.GetStringArray(Resource.Array.soundtrack_ids);
					string[] titles = Android.App.Application.Context.Resources.GetStringArray(Resource.Array.soundtrack_titles);
					string[] paths = Android.App.Application.Context.Resources.GetStringArray(Resource.Array.soundtrack_paths);

					// Loops over ids only, so titles and paths must be at least as long or
					// indexing throws.
					for (int i = 0; i < ids.Length; i++)
					{
						SoundtrackModel soundtrack = new SoundtrackModel();
						// Guid.Parse throws on a malformed id, which leaves the items added so far
						// in the list and blocks the retry.
						soundtrack.Id = Guid.Parse(ids[i]);
						soundtrack.Name = titles[i];
						soundtrack.Path = paths[i];

						__soundtracks.Add(soundtrack);
					}
				}

				return __soundtracks;
			}
		}

		/// <summary>
		/// Pulls out a specific soundtrack from the soundtracks list, a bit redundant
		/// </summary>
		public static SoundtrackModel GetSoundtrack(int position)
		{
			// Clamps the position into range, e.g. -3 gives 0 and 99 with 5 tracks gives 4; an
			// empty list still throws.
			position = Math.Max(0, Math.Min(Soundtracks.Count - 1, position));
			
			return Soundtracks[position];
		}
		public static string GetSoundtrackPath(SoundtrackModel soundtrack)
		{
			return Path.Combine("soundtracks", soundtrack.Path);
		}
	}
}
