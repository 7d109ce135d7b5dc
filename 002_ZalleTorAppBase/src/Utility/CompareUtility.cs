/*
 * Compares nullable DateTime values with a tolerance: two nulls match, a single null does not, and
 * two values match when they differ by less than 10 ms.
 */
using System;

namespace ZalleTor.App.Base.Utility
{
    public class CompareUtility
    {
        public static bool EqualsDateTimes(DateTime? first, DateTime? second) 
        {
            if (first == null)
            {
                return (second == null);
            }

            if (second == null)
            {
                return false;
            }

            // For example, 12:00:00.000 and 12:00:00.009 are equal, but 12:00:00.010 is not. The
            // subtraction ignores DateTime.Kind.
            return Math.Abs((first.Value - second.Value).TotalMilliseconds) < 10.0;
        }
    }
}
