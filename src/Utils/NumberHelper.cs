/*
 * Static helpers for random integers and for trimming leading decimal digits.
 */
namespace Dravevik.Utils
{
    public static class NumberHelper
    {
        private static readonly System.Random __randomGenerator = new System.Random();

        public static int Random(int max)
        {
            return __randomGenerator.Next(max);
        }

        /// <summary>
        /// The remainder keeps the trailing digits: 12345 with count 1 gives 12345 % 10^4 = 2345.
        /// </summary>
        public static int RemoveFirst(int value, int count = 1)
        {
            return value % (int)System.Math.Pow(10, System.Math.Max(0, value.ToString().Length - count));
        }
    }
}
