using System;

namespace TelriLor
{
    static class MathUtil
    {
        //::::::::::::::::::::::::::::::::::::::::::::::::::::::::::
        //::  This function gets the distance between two points: :::
        //::  Unit can be M, K or N (M = Miles, K = Kilometers,   :::
        //::  N = Nautical Miles); any other unit returns feet    :::
        //::::::::::::::::::::::::::::::::::::::::::::::::::::::::::
        public static double distance(double lat1, double lon1, double lat2, double lon2, char unit)
        {
            // Identical points return 0 directly. Rounding can push the cosine sum just above 1,
            // where Math.Acos gives NaN.
            if ((lat1 == lat2) && (lon1 == lon2))
            {
                return 0;
            }
            double theta = lon1 - lon2;
            double dist = Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2)) + Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * Math.Cos(deg2rad(theta));
            dist = Math.Acos(dist);
            dist = rad2deg(dist);
            // One degree of arc is 60 nautical miles, and times 1.1515 that is statute miles: 1
            // degree gives 60 × 1.1515 = 69.09 miles.
            dist = dist * 60 * 1.1515;
            // Unit letters are case-sensitive, so 'k' falls through to feet. Example: 69.09 miles
            // × 1.609344 = 111.19 km.
            if (unit != 'M')
            {
                if (unit == 'K')
                {
                    dist = dist * 1.609344;
                }
                else if (unit == 'N')
                {
                    dist = dist * 0.8684;
                } else
                {
                    dist = dist * 5280.0;
                }
            }
            return (dist);
        }

        //:::::::::::::::::::::::::::::::::::::::
        //::  This function converts decimal degrees to radians :::
        //:::::::::::::::::::::::::::::::::::::::
        public static double deg2rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        //:::::::::::::::::::::::::::::::::::::::
        //::  This function converts radians to decimal degrees :::
        //:::::::::::::::::::::::::::::::::::::::
        public static double rad2deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }
    }
}
