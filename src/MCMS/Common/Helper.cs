/*
 * Builds random strings of letters and digits.
 */
using System;
using System.Linq;

namespace MCMS.Common.Helper
{
    public static class CommonHelper
    {
        private const string AlphaNumeric = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly Random Random = new Random();

        public static string GenerateAlphaNumericString(int length)
        {
            // Random is not thread-safe, so callers use it one at a time, and a negative length
            // throws.
            lock (Random)
            {
                return new string(Enumerable.Range(0, length).Select(_ => AlphaNumeric[Random.Next(AlphaNumeric.Length)]).ToArray());
            }
        }
    }
}
