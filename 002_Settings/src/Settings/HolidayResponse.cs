/*
 * One holiday entry, giving its date and name, as an ApiResponse.
 */
using System;

namespace PolarisApi
{
    public class HolidayResponse : ApiResponse
    {
        public DateTime HolidayDate;
        public string HolidayName;

        public HolidayResponse() : base()
        {
        }
    }
}
