/*
 * Describes stroke patterns by pairing each Types value with a display name and a dash array, and
 * maps a dash array back to its type. Both static tables have an entry for every Types member, so
 * FromLineStyleType and LineStyleTypeToDashArray work for any defined value. The dash arrays hold
 * alternating dash and gap lengths.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace Telranor.Forms
{
    public class LineStyle
    {
        public enum Types
        {
            Solid,
            Dash,
            Dot,
            DashDot,
            DashDotDot,
            BigDash
        }

        public Types Type { get; set; }
        public string Name { get; set; }
        public DoubleCollection Dashes { get; set; }
        public LineStyle(Types type, string name, DoubleCollection dashes)
        {
            Type = type;
            Name = name;
            Dashes = dashes;
        }

        /// <summary>
        /// Each entry is one shared instance. FromLineStyleType and LineStyleTypeToDashArray hand
        /// out these same objects, so changing a returned collection alters the table for later
        /// lookups.
        /// </summary>
        static readonly Dictionary<Types, DoubleCollection> _typeToDashesDictionary = new Dictionary<Types, DoubleCollection>()
        {
            {Types.Solid, new DoubleCollection()},
            {Types.Dash, new DoubleCollection(new [] { 4.0, 1.0 })},
            {Types.Dot, new DoubleCollection(new [] { 1.0, 1.0 })},
            {Types.DashDot, new DoubleCollection(new [] { 4.0, 1.0, 1.0, 1.0 })},
            {Types.DashDotDot, new DoubleCollection(new [] { 4.0, 1.0, 1.0, 1.0, 1.0, 1.0 })},
            {Types.BigDash, new DoubleCollection(new [] { 8.0, 2.0 })},
        };

        static readonly Dictionary<Types, string> _typeToNameDictionary = new Dictionary<Types, string>()
        {
            {Types.Solid, "Solid"},
            {Types.Dash, "Dash"},
            {Types.Dot, "Dot"},
            {Types.DashDot, "Dash Dot"},
            {Types.DashDotDot, "Dash Dot Dot"},
            {Types.BigDash, "Big Dash"},
        };

        static public LineStyle FromLineStyleType(Types type)
        {
            return new LineStyle(type, _typeToNameDictionary[type], _typeToDashesDictionary[type]);
        }

        static public Types DashArrayToLineStyleType(DoubleCollection dashArray)
        {
            // Compares element by element with exact equality. An empty array matches Solid, and
            // any pattern not in the table also returns Solid; {2, 2}, for example, yields Solid.
            foreach (var pair in _typeToDashesDictionary)
            {
                if (AreCollectionsIdentical(pair.Value, dashArray))
                {
                    return pair.Key;
                }
            }

            return Types.Solid;
        }

        static public DoubleCollection LineStyleTypeToDashArray(Types type)
        {
            return _typeToDashesDictionary[type];
        }

        private static bool AreCollectionsIdentical(DoubleCollection collection1, DoubleCollection collection2)
        {
            // Different lengths are rejected before indexing, so the loop never reads past the end
            // of collection2.
            if (collection1.Count != collection2.Count)
            {
                return false;
            }

            for (int index = 0; index < collection1.Count; index++)
            {
                if (collection1[index] != collection2[index])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
