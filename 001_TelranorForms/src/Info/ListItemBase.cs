/*
 * Converts list items to and from one backtick-separated string in which each item takes three
 * consecutive entries: text, visibility expression and selected expression. ListToString writes
 * the entries in that order and StringToList reads them back the same way. XmlElementName is not
 * part of the string.
 */
namespace Telranor.Forms.Info
{
    public class ListItemBase
    {
        public string XmlElementName { get; set; }
        public string Text { get; set; }
        public string VisibilityExpression { get; set; }
        public string SelectedExpression { get; set; }

        public static System.Collections.Generic.List<T> StringToList<T>(string backtickSeparated) where T : ListItemBase, new()
        {
            System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

            System.Collections.Generic.List<string> strings = Conversion.StringToList(backtickSeparated, "`");

            // Each step consumes three entries, so six entries give two items. A count that is not
            // a multiple of three makes the index past the end throw.
            for (int i = 0; i < strings.Count; i += 3)
            {
                var item = new T
                {
                    Text = strings[i],
                    VisibilityExpression = strings[i + 1],
                    SelectedExpression = strings[i + 2]
                };

                items.Add(item);
            }

            return items;
        }

        public static string ListToString<T>(System.Collections.Generic.List<T> items) where T : ListItemBase
        {
            System.Collections.Generic.List<string> strings = new System.Collections.Generic.List<string>();

            foreach(T item in items)
            {
                strings.Add(item.Text);
                strings.Add(item.VisibilityExpression);
                strings.Add(item.SelectedExpression);
            }

            return Conversion.ListToString(strings, "`");
        }
    }
}
