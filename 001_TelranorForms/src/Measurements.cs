/*
 * Holds the screen's dots per inch, taken as 96 scaled by the visual's device transform, and
 * converts inches to pixels with it. Before Initialize runs, every conversion returns 0.
 */
using System.Windows;
using System.Windows.Media;

namespace Telranor.Forms
{
    internal static class Measurements
    {
        public static void Initialize(Visual visual)
        {
            PresentationSource source = PresentationSource.FromVisual(visual);
            _dotsPerInch = 96;

            if (source != null)
            {
                _dotsPerInch *= source.CompositionTarget.TransformToDevice.M11;
            }
        }

        public static double InchesToPixels(double inches)
        {
            return _dotsPerInch * inches;
        }

        static double _dotsPerInch;
    }
}
