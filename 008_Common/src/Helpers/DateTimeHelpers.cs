/*
 * Converts milliseconds since the Unix epoch into a DateTime whose Kind is Unspecified.
 */
using System;

namespace Common.Helpers
{
    public class DateTimeHelpers
    {
        public static DateTime DateTimeFromUnixTimestampMillis(long millis)
        {
            return new DateTime(1970, 1, 1).AddMilliseconds(millis);
        }
    }
}
