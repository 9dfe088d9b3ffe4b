/*
 * Converts byte counts using 1024 per step; for example, 1,572,864 bytes gives 1536 KB or 1.5 MB.
 */
namespace Dravevik
{
    public static class SizeHelper
    {
        public static float ConvertToMB(long bytes)
        {
            return bytes / 1024f / 1024f;
        }

        public static float ConvertToKB(long bytes)
        {
            return bytes / 1024f;
        }
    }
}
