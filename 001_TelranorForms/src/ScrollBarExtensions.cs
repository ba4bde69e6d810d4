/*
 * Converts between a ScrollBar's Value/ViewportSize and the position and length of its thumb, all
 * measured in value units between Minimum and Maximum. Each setter inverts its getter.
 */
using System.Windows.Controls.Primitives;

public static class ScrollBarExtensions
{
    public static double GetThumbCenter(this ScrollBar scrollBar)
    {
        // Example: Minimum 0, Maximum 100 and ViewportSize 100 give a thumb of 50; Value 0 puts
        // the centre at 25 and Value 100 puts it at 75.
        double thumbLength = GetThumbLength(scrollBar);
        double range = scrollBar.Maximum - scrollBar.Minimum;
        return thumbLength / 2d + scrollBar.Minimum + (scrollBar.Value - scrollBar.Minimum) * (range - thumbLength) / range;
    }

    public static void SetThumbCenter(this ScrollBar scrollBar, double thumbCenter)
    {
        double thumbLength = GetThumbLength(scrollBar);
        double range = scrollBar.Maximum - scrollBar.Minimum;

        // A centre within half a thumb of either end pins Value to that end.
        if (thumbCenter >= scrollBar.Maximum - thumbLength / 2d)
        {
            scrollBar.Value = scrollBar.Maximum;
            return;
        }
        if (thumbCenter <= scrollBar.Minimum + thumbLength / 2d)
        {
            scrollBar.Value = scrollBar.Minimum;
            return;
        }
        // A thumb filling the whole range leaves nothing to scroll.
        if (thumbLength >= range)
        {
            scrollBar.Value = scrollBar.Minimum;
            return;
        }
        // Inverse of GetThumbCenter. With range 100 and thumb 50, a centre of 50 gives (50-25)/50
        // = 0.5 of the range, so Value becomes 50.
        scrollBar.Value = scrollBar.Minimum + range * ((thumbCenter - scrollBar.Minimum - thumbLength / 2d) / (range - thumbLength));
    }

    public static double GetThumbLength(this ScrollBar scrollBar)
    {
        double range = scrollBar.Maximum - scrollBar.Minimum;
        // ViewportSize 100 on a range of 100 gives 100*100/200 = 50.
        return range * scrollBar.ViewportSize / (range + scrollBar.ViewportSize);
    }

    public static void SetThumbLength(this ScrollBar scrollBar, double thumbLength)
    {
        double range = scrollBar.Maximum - scrollBar.Minimum;
        // Negative lengths give a viewport of 0, and a thumb at least as long as the range gives
        // double.MaxValue.
        if (thumbLength < 0d)
        {
            scrollBar.ViewportSize = 0d;
            return;
        }
        if (thumbLength < range)
        {
            // Solves the GetThumbLength formula for ViewportSize: a thumb of 50 on a range of 100
            // gives 100*50/50 = 100.
            scrollBar.ViewportSize = range * thumbLength / (range - thumbLength);
            return;
        }
        scrollBar.ViewportSize = double.MaxValue;
    }
}
