using System;

namespace LEGO.BCL
{
    public static class RandomEx
    {
        static readonly Random _random;

        static RandomEx()
        {
            // The seed is only 0 to 999, so there are at most 1000 different sequences.
            _random = new Random(DateTime.Now.Millisecond);
        }

        /// <summary>
        /// maxExcludedValue is not included. A minimum greater than the maximum gives 0 instead of
        /// throwing.
        /// </summary>
        public static int Range(int minValue, int maxExcludedValue)
        {
            try
            {
                return _random.Next(minValue, maxExcludedValue);
            }
            catch (Exception)
            {
                return default(int);
            }
        }
    }
}
