/*
 * Wraps a native mixer that runs command-line style argument lists and returns an integer result
 * code. The constructor creates and sets up the native mixer, Execute forwards arguments
 * unchanged, and CaptureThumbnail builds the argument list for grabbing a single frame.
 */
using System;
using System.Globalization;

using Dravevik.Utils;


namespace Dravevik.Media
{
	/// <summary>
	/// Mixer.
	/// </summary>
    public class Mixer
    {
        public const int SuccessResultCode = 0;
        INativeMixer _nativeMixer;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Mixer()
        {
        	Setup();
        }

        /// <summary>
        /// Setup this instance.
        /// </summary>
        void Setup()
        {
            _nativeMixer = new NativeMixer();
            _nativeMixer.Setup();
        }

        /// <summary>
        /// Execute the specified commands.
        /// </summary>
        /// <param name="commands">Commands.</param>
        public int Execute(params string[] commands)
        {
            return _nativeMixer.Execute(commands);
        }

        /// <summary>
        /// Captures the thumbnail.
        /// </summary>
        /// <returns>The thumbnail.</returns>
        /// <param name="input">Input.</param>
        /// <param name="offset">Offset.</param>
        /// <param name="output">Output.</param>
        /// <param name="size">Size.</param>
        public int CaptureThumbnail(string input, float offset, string output, string size = "100x56", int rotation = 0)
        {
            // Seeks to offset, formatted in invariant culture so 1.5 stays "1.5", and takes one
            // frame. It crops the frame to a square as wide as the input is tall, applies any
            // rotation, scales it to size and overwrites output, whose "*" becomes "%d".
            return Execute("-ss", offset.ToString(CultureInfo.InvariantCulture), "-i", input, "-vframes", "1", "-vf", "crop=out_w=in_h" + RotationToTranspose(rotation), "-s", size, "-y", output.Replace("*", "%d")); 
        }

        public string RotationToTranspose(int rotation)
        {
            string result = string.Empty;

            // 90 and 270 each add one transpose and 180 adds two; any other value, including 0,
            // adds nothing. For example, 90 gives "crop=out_w=in_h,transpose=1".
            switch (rotation)
            {
                case 90:
                    result = ",transpose=1";
                    break;
                case 180:
                    result = ",transpose=2,transpose=2";
                    break;
                case 270:
                    result = ",transpose=2";
                    break;
            }

            return result;
        }
    }
}
