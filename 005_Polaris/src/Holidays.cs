/*
 * Keeps the holiday dates from the latest holiday-list result and tells whether a day is one of
 * them, comparing calendar dates only.
 */
using PolarisApi;
using QuataNex;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Polaris
{
    public static class Holidays
    {
        private static List<DateTime> _dates = new List<DateTime>();

        public static void Load(GeneralResult result)
        {
            // Any other response, or a null result, keeps the earlier list. Times are cut off, so
            // a holiday at 14:30 still matches that day at midnight.
            if (result?.Response is ListResponse<HolidayResponse> list)
                _dates = list.Items.Select(h => h.HolidayDate.Date).ToList();
        }

        public static bool IsHoliday(DateTime date)
        {
            return _dates.Contains(date.Date);
        }
    }
}
