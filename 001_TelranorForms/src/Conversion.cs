/*
 * Static helpers that convert between text and colors, brushes, enums, lists, dates and keyboard
 * types, so values can be stored as strings and read back. Most parsers take a fallback and return
 * it instead of throwing when the input cannot be read. The methods come in pairs: ListToString
 * and StringToList share the default separator, the alignment switches mirror each other, and the
 * date helpers write and read UTC text.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Telranor.Forms
{
    public static class Conversion
    {
        /// <summary>
        /// Uses int.TryParse with the current culture. Null, empty, out-of-range or non-numeric
        /// text returns defaultValue, so "12a" gives 0 by default.
        /// </summary>
        public static int StringToInt(string text, int defaultValue = 0)
        {
            if (!int.TryParse(text, out int parsedValue))
            {
                return defaultValue;
            }

            return parsedValue;
        }

        /// <summary>
        /// Parses with the current culture, so the decimal separator depends on the machine's
        /// settings; unreadable text yields defaultValue.
        /// </summary>
        public static double StringToDouble(string text, double defaultValue = 0)
        {
            if (!double.TryParse(text, out double parsedValue))
            {
                return defaultValue;
            }

            return parsedValue;
        }

        /// <summary>
        /// Accepts only "True" or "False" in any letter case, with surrounding white space allowed;
        /// "1" or "yes" return defaultValue.
        /// </summary>
        public static bool StringToBool(string text, bool defaultValue = false)
        {
            if (!bool.TryParse(text, out bool parsedValue))
            {
                return defaultValue;
            }

            return parsedValue;
        }

        public static string IntToHex(int intValue)
        {
            // Pads to at least two upper-case hex digits: 10 gives "0A" and 255 gives "FF", but
            // 300 gives "12C".
            return intValue.ToString("X2");
        }

        /// <summary>
        /// Any parse failure, including null, empty or overflowing text, is swallowed and returns
        /// 0. "FF" gives 255, "FFFFFFFF" gives -1 and "G1" gives 0; a 0x prefix is not accepted.
        /// </summary>
        public static int HexToInt(string hexValue)
        {
            int intValue = 0;

            try
            {
                intValue = int.Parse(hexValue, NumberStyles.HexNumber);
            }
            catch
            { }

            return intValue;
        }

        public static string ColorToHexCode(Color color, string defaultHexCode = "#FF000000")
        {
            try
            {
                // Each channel is a byte, so IntToHex always yields exactly two digits and the
                // result has the #AARRGGBB form; opaque red becomes "#FFFF0000".
                return $"#{IntToHex(color.A)}{IntToHex(color.R)}{IntToHex(color.G)}{IntToHex(color.B)}";
            }
            catch (Exception)
            {
                return defaultHexCode;
            }
        }

        public static Color HexCodeToColor(string rgbString, Color defaultValue)
        {
            try
            {
                // ColorConverter accepts WPF color text such as named colors and #RGB, #ARGB,
                // #RRGGBB or #AARRGGBB; any exception raised by unreadable text returns
                // defaultValue.
                return (Color)ColorConverter.ConvertFromString(rgbString);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static HorizontalAlignment StringToHorizontalAlignment(string text, HorizontalAlignment defaultValue)
        {
            // Unlike the other enum parsers here, matching is case-sensitive, so "left" falls back
            // to defaultValue while "Left" parses. Enum.TryParse also accepts numeric text, even
            // numbers outside the defined members, and this holds for every enum parser in this
            // class.
            if (Enum.TryParse(text, out HorizontalAlignment alignment))
            {
                return alignment;
            }

            return defaultValue;
        }

        public static VerticalAlignment StringToVerticalAlignment(string text, VerticalAlignment defaultValue)
        {
            if (Enum.TryParse(text, true, out VerticalAlignment alignment))
            {
                return alignment;
            }

            return defaultValue;
        }

        public static LineStyle.Types StringToLineStyle(string text, LineStyle.Types defaultValue)
        {
            if (Enum.TryParse(text, true, out LineStyle.Types lineStyle))
            {
                return lineStyle;
            }

            return defaultValue;
        }

        public static LineSlopes StringToLineSlope(string text, LineSlopes defaultValue)
        {
            if (Enum.TryParse(text, true, out LineSlopes lineSlope))
            {
                return lineSlope;
            }

            return defaultValue;
        }

        public static VisibilityModes StringToVisibilityMode(string text, VisibilityModes defaultValue)
        {
            if (Enum.TryParse(text, true, out VisibilityModes visibilityMode))
            {
                return visibilityMode;
            }

            return defaultValue;
        }

        public static string FileToBase64(string path)
        {
            try
            {
                // The bitmap is disposed by the using block once its bytes have been taken. A
                // missing file or unreadable image data returns an empty string instead of
                // throwing.
                using (var image = new System.Drawing.Bitmap(path))
                {
                    return Convert.ToBase64String((byte[])TypeDescriptor.GetConverter(typeof(System.Drawing.Bitmap)).
                        ConvertTo(image, typeof(byte[])));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static SolidColorBrush ColorToBrush(Color color)
        {
            return new SolidColorBrush(color);
        }

        public static Color BrushToColor(Brush brush)
        {
            // Only solid brushes carry a single color; gradients, image brushes and null all map
            // to Transparent.
            if (brush is SolidColorBrush colorBrush)
            {
                return colorBrush.Color;
            }

            return Colors.Transparent;
        }

        public static string ListToString(List<string> list, string separator = "|")
        {
            string combinedString = "";

            // Separators go only between items, so ["a", "b", "c"] becomes "a|b|c" and an empty
            // list becomes the empty string. An item that itself contains the separator splits
            // into several items when read back.
            for (int index = 0; index < list.Count; index++)
            {
                combinedString += list[index];
                if (index < list.Count - 1)
                {
                    combinedString += separator;
                }
            }

            return combinedString;
        }

        public static List<string> StringToList(string combinedString, string separator = "|")
        {
            List<string> list = new List<string>();

            // Null or empty text gives an empty list, so a list holding one empty string comes
            // back empty after ListToString. StringSplitOptions.None keeps empty items: "a||b"
            // yields "a", "" and "b".
            if (string.IsNullOrEmpty(combinedString))
            {
                return list;
            }

            string[] stringArray = combinedString.Split(new string[] { separator }, StringSplitOptions.None);
            foreach (string str in stringArray)
            {
                list.Add(str);
            }

            return list;
        }

        public static Dictionary<string, string> StringToDictionary(string text)
        {
            List<string> list = StringToList(text, ",");
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            // Reads alternating key and value items. With "k1,v1,k2" the loop stops at index 2
            // because index < Count - 1, so a trailing key without a value is dropped.
            for (int index = 0; index < list.Count - 1; index += 2)
            {
                try
                {
                    // Add throws on a repeated key and the catch keeps the first value, so
                    // "a,1,a,2" gives a = 1.
                    dictionary.Add(list[index], list[index + 1]);
                }
                catch (Exception)
                { }
            }

            return dictionary;
        }

        public static TextAlignment HorizontalAlignmentToTextAlignment(HorizontalAlignment horizontalAlignment)
        {
            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    return TextAlignment.Center;
                case HorizontalAlignment.Left:
                    return TextAlignment.Left;
                case HorizontalAlignment.Right:
                    return TextAlignment.Right;
                // Stretch and Justify map to each other in both switches, so every defined
                // alignment survives a round trip; any other value falls back to Left.
                case HorizontalAlignment.Stretch:
                    return TextAlignment.Justify;
                default:
                    return TextAlignment.Left;
            }
        }

        public static HorizontalAlignment TextAlignmentToHorizontalAlignment(TextAlignment textAlignment)
        {
            switch (textAlignment)
            {
                case TextAlignment.Center:
                    return HorizontalAlignment.Center;
                case TextAlignment.Left:
                    return HorizontalAlignment.Left;
                case TextAlignment.Right:
                    return HorizontalAlignment.Right;
                case TextAlignment.Justify:
                    return HorizontalAlignment.Stretch;
                default:
                    return HorizontalAlignment.Left;
            }
        }

        public static string GuidToString(Guid guid)
        {
            // Format "B" wraps the 32 hex digits and hyphens in braces; ToUpper makes the letters
            // capital.
            return guid.ToString("B").ToUpper();
        }

        public static string LocalDateTimeToUtcString(DateTime dateTime)
        {
            // Input of Unspecified kind is treated as local time. The output drops fractional
            // seconds and has no zone marker, so the reader must already know it is UTC.
            return dateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static DateTime UtcStringToLocalDateTime(string dateTimeString)
        {
            // DateTime.Parse() should theoretically work on both, but adding fallback option for legacy
            // As per time spec: [h]h:mm[:ss[.fffffff]], it should have either 0 - 23, or 1 - 24, however
            // DateTime.Parse() does not like the ranges 24:%%:%% and [0]0:%%:%%. 
            DateTime dateTime;
            try
            {
                dateTime = DateTime.Parse(dateTimeString);
            }
            catch (FormatException)
            {
                // The replacement keeps the same date, so a value ending in " 24:00:00" becomes
                // 00:00:00 at the start of that day, not the next. If this parse also fails, the
                // FormatException reaches the caller.
                dateTime = DateTime.Parse(dateTimeString.Replace(" 24:", " 00:"));  // for legacy
            }

            // Parse gives Unspecified kind for text without a zone, and ToLocalTime treats that as
            // UTC, which matches what LocalDateTimeToUtcString writes.
            return dateTime.ToLocalTime();
        }

        public static string MobileKeyboardToString(MobileKeyboard type)
        {
            // Throws KeyNotFoundException for a value not listed in the table, such as an integer
            // cast to MobileKeyboard.
            return _typeToNameDictionary[type];
        }

        public static MobileKeyboard StringToMobileKeyboard(string text,
            MobileKeyboard defaultValue = MobileKeyboard.Default)
        {
            // Exact, case-sensitive match against the display names, so "numeric" returns
            // defaultValue.
            foreach (var pair in _typeToNameDictionary)
            {
                if (pair.Value == text)
                {
                    return pair.Key;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// The single name table shared by both keyboard conversions. A new MobileKeyboard member
        /// needs an entry here, or MobileKeyboardToString throws for it.
        /// </summary>
        static readonly Dictionary<MobileKeyboard, string> _typeToNameDictionary = new Dictionary<MobileKeyboard, string>()
        {
            {MobileKeyboard.Default, "Default"},
            {MobileKeyboard.Alphanumeric, "Alphanumeric"},
            {MobileKeyboard.Numeric, "Numeric"},
            {MobileKeyboard.Handwriting, "Handwriting"},
        };
    }
}
