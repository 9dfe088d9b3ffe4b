/*
 * Produces random RGB colours, either darkened toward black or lightened toward white.
 */
using System.Drawing;

namespace Dravevik.Utils
{
    public static class ColorHelper
    {
        public static Color GenerateRandomShadedColor(float shade = 0.25f)
        {
            // Random(255) yields 0 to 254 per channel.
            int _red = NumberHelper.Random(255), _green = NumberHelper.Random(255), _blue = NumberHelper.Random(255);
            // Each channel is scaled by shade, so 200 at 0.25 becomes 50.
            return Color.FromArgb((int) (_red * shade), (int) (_green * shade), (int) (_blue * shade));
        }

        public static Color GenerateRandomTintedColor(float tint = 0.25f)
        {
            int _red = NumberHelper.Random(255), _green = NumberHelper.Random(255), _blue = NumberHelper.Random(255);
            // Each channel moves toward 255 by the tint fraction, so 200 at 0.25 becomes 213.
            return Color.FromArgb((int) (_red + tint * (255 - _red)), (int) (_green + tint * (255 - _green)),
                (int) (_blue + tint * (255 - _blue)));
        }
    }
}
