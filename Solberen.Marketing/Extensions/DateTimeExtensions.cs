/*
 * Gives whole-month and whole-day differences between two dates, ignoring both the time of day and
 * the order of the arguments.
 */
using System;

namespace Solberen.Marketing.Extensions
{
    public static class DateTimeExtensions
    {
        public static int GetTotalMonthsFrom(this DateTime dt1, DateTime dt2)
        {
            DateTime earlier = (dt1 > dt2 ? dt2.Date : dt1.Date);
            DateTime later = (dt1 > dt2 ? dt1.Date : dt2.Date);
           
            int iMonths = 1;
            // Counts how many whole months fit by stepping from the earlier date. AddMonths clamps
            // to the end of the month, so from Jan 31 to Feb 28 it returns 1. Equal dates return
            // 0.
            for (; earlier.AddMonths(iMonths) <=later; iMonths++){}
            return iMonths-1;
        }

        public static int GetTotalDaysFrom(this DateTime dt1, DateTime dt2)
        {
            DateTime earlier = (dt1 > dt2 ? dt2.Date : dt1.Date);
            DateTime later = (dt1 > dt2 ? dt1.Date : dt2.Date);

            // Both values are midnight, so the floor is exact. For example, Mar 10 23:00 and Mar
            // 11 01:00 give 1.
            return (int)Math.Floor((later-earlier).TotalDays);
            
        }
    }
}
