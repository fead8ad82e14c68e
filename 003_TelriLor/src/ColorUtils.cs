/*
 * Converts between Xamarin.Forms colors and text. Strings starting with "#" parse as hex, and any
 * other string resolves as a named System.Drawing color. Both hex writers emit #AARRGGBB.
 */
using System;
using Xamarin.Forms;

namespace TelriLor
{
    public static class ColorUtils
    {
        public static Color FromHtml(string col)
        {
            if (col.StartsWith("#"))
            {
                return Color.FromHex(col);
            }

            return System.Drawing.Color.FromName(col);
        }


        public static string ToHex(this Color color)
        {
            // Each 0–1 channel is scaled and truncated, so 1.0 gives 255 ("FF") and 0.5 gives 127
            // ("7F"); alpha is written first.
            int R = (int)(color.R * 255);
            int G = (int)(color.G * 255);
            int B = (int)(color.B * 255);
            int A = (int)(color.A * 255);
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }

        public static string ColorToHex(Color color)
        {
            int R = (int)(color.R * 255);
            int G = (int)(color.G * 255);
            int B = (int)(color.B * 255);
            int A = (int)(color.A * 255);
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }
}
