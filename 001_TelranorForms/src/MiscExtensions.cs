/*
 * Small helpers: clamping a number, or a margin's left and top, to ranges; rounding halves away
 * from zero; and removing one leading occurrence of a substring.
 */
using System;
using System.Windows;

namespace Telranor.Forms
{
    public static class MiscExtensions
    {
        public static double Clamp(this double value, double min, double max)
        {
            // min is checked first. Example: 5.Clamp(1, 3) gives 3 and 0.05.Clamp(0.1, 4.0) gives
            // 0.1.
            if (value < min) return min;
            return value > max ? max : value;
        }

        public static Thickness Clamp(this Thickness thickness, double xMin, double xMax, double yMin, double yMax)
        {
            thickness.Left = thickness.Left.Clamp(xMin, xMax);
            thickness.Top = thickness.Top.Clamp(yMin, yMax);
            return thickness;
        }

        // https://msdn.microsoft.com/en-us/library/system.math.round(v=vs.110).aspx#Anchor_1
        public static double Round(this double doubleValue)
        {
            // Halves round away from zero: 2.5 gives 3 and -2.5 gives -3, where Math.Round's
            // default gives 2 and -2.
            return Math.Round(doubleValue, MidpointRounding.AwayFromZero);
        }

        public static string TrimStart(this string target, string trimString)
        {
            // Removes at most one occurrence: "aab".TrimStart("a") gives "ab".
            if (target.StartsWith(trimString))
            {
                return target.Substring(trimString.Length);
            }

            return target;
        }
    }
}
