/*
 * Loads two hand cursors from the application's resources and sets them, or the standard arrow, on
 * an element by cursor type. Initialize must run before a hand cursor is requested, because until
 * then both fields are null and SetCursor would assign null.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Telranor.Forms
{
    public static class CursorHelper
    {
        public static Cursor _openedHandCursor;
        public static Cursor _closedHandCursor;

        public static void Initialize()
        {
            _openedHandCursor = GetCursor("opened_hand.cur");
            _closedHandCursor = GetCursor("closed_hand.cur");
        }

        public static void SetCursor(FrameworkElement element, CursorTypes cursorType)
        {
            // Any other CursorTypes value leaves the element's cursor unchanged.
            switch (cursorType)
            {
                case CursorTypes.Arrow:
                    element.Cursor = Cursors.Arrow;
                    break;
                case CursorTypes.OpenedHand:
                    element.Cursor = _openedHandCursor;
                    break;
                case CursorTypes.ClosedHand:
                    element.Cursor = _closedHandCursor;
                    break;
            }
        }

        private static Cursor GetCursor(String resourceName)
        {
            // The relative URI is resolved against the application's resources, and the stream is
            // disposed once the Cursor constructor has read it.
            var resource = Application.GetResourceStream(new Uri("\\Resources\\Cursors\\" + resourceName, UriKind.Relative));
            using (var stream = resource.Stream)
            {
                return new Cursor(stream);
            }
        }
    }
}
