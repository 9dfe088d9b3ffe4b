using System;
using System.Diagnostics;
using System.Globalization;

namespace Dravevik.Media
{
	/// <summary>
	/// Runs FFmpeg with the mixer's commands, with the thread count and log level from the
	/// preferences.
	/// </summary>
	public class NativeMixer : INativeMixer
	{
		public const string FFmpegPath = "ffmpeg";

		public void Setup()
		{
		}

		/// <summary>
		/// Returns FFmpeg's exit code; its log goes to the console at the chosen level.
		/// </summary>
		public int Execute(string[] commands)
		{
			var info = new ProcessStartInfo(FFmpegPath);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.ArgumentList.Add("-nostdin");
			info.ArgumentList.Add("-loglevel");
			info.ArgumentList.Add(Preferences.FFmpegLogLevel);
			info.ArgumentList.Add("-threads");
			info.ArgumentList.Add(Preferences.FFmpegThreads.ToString(CultureInfo.InvariantCulture));
			foreach (var command in commands)
			{
				info.ArgumentList.Add(command);
			}

			using (var process = Process.Start(info))
			{
				process.StandardInput.Close();
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}
}
