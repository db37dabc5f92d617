using System;

namespace LEGO.BCL
{
    public static class RandomEx
    {
        static readonly Random _random;

        static RandomEx()
        {
            // A seed from a new Guid, so programs started in the same millisecond get different
            // sequences.
            _random = new Random(Guid.NewGuid().GetHashCode());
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
