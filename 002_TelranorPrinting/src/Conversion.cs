/*
 * Converts between a delimited string and a list of strings: StringToList splits on one or more
 * separators, and ListToString joins items with one separator placed only between them.
 */
using System;
using System.Collections.Generic;

namespace Telranor.Printing
{
    class Conversion
    {
        public static List<string> StringToList(string combinedString, string defaultSeparator = "|", params string[] optionalSeparators)
        {
            string[] delimiters = new string[1 + optionalSeparators.Length];
            delimiters[0] = defaultSeparator;
            for (int i = 0; i < optionalSeparators.Length; i++)
            {
                delimiters[i + 1] = optionalSeparators[i];
            }

            // StringSplitOptions.None keeps empty entries, so "a;;b" split on ";" gives "a", "",
            // "b".
            return new List<string>(combinedString.Split(delimiters, StringSplitOptions.None));
        }

        public static string ListToString(List<string> list, string separator = "\n")
        {
            string str = "";
            for (int i = 0; i < list.Count; i++)
            {
                str += list[i];
                if (i < list.Count - 1)
                {
                    str += separator;
                }
            }

            return str;
        }
    }
}
