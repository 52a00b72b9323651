/*
 * Estimates whole years and months from a TimeSpan's Days using average lengths, truncating: 400
 * days give 1 year and 13 months.
 */
using System;

namespace Drasario.Common
{
    public static class DateExtensions
    {
        public static int Years(this TimeSpan timespan)
        {
            return (int)(timespan.Days / 365.2425);
        }

        public static int Months(this TimeSpan timespan)
        {
            return (int)(timespan.Days / 30.436875);
        }
    }
}
