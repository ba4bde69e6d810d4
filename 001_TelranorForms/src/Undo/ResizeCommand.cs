/*
 * Undoable resize of a container by offsets for its two corners: the bottom-right offset changes
 * width and height, and the top-left offset shifts Top and Left. UnExecute subtracts what Execute
 * added. Line containers also get their slope updated on both passes.
 */
using System;
using System.Windows;

namespace Telranor.Forms.Undo
{
    internal class ResizeCommand : ICommand
    {
        private ContainerControl _container;
        private Vector _topLeftOffset;
        private Vector _bottomRightOffset;
        private bool _isLineSlopeFlipped;

        public ResizeCommand(ContainerControl container, Vector topLeftOffset, Vector bottomRightOffset, bool isLineSlopeFlipped = false)
        {
            _container = container;
            _topLeftOffset = topLeftOffset;
            _bottomRightOffset = bottomRightOffset;
            _isLineSlopeFlipped = isLineSlopeFlipped;
        }

        public void Execute()
        {
            // Size is applied before position, and neither dimension goes below zero. Width 50
            // with an X offset of -20 becomes 30, and undo adds the 20 back to reach 50.
            _container.Width = Math.Max(0, _container.Width + _bottomRightOffset.X);
            _container.Height = Math.Max(0, _container.Height + _bottomRightOffset.Y);
            _container.Top += _topLeftOffset.Y;
            _container.Left += _topLeftOffset.X;

            if (_container.Type == ContainerControl.Types.Line)
            {
                SetLineSlope();
            }
        }

        public void UnExecute()
        {
            _container.Width = Math.Max(0, _container.Width - _bottomRightOffset.X);
            _container.Height = Math.Max(0, _container.Height - _bottomRightOffset.Y);
            _container.Top -= _topLeftOffset.Y;
            _container.Left -= _topLeftOffset.X;
            if (_container.Type == ContainerControl.Types.Line)
            {
                SetLineSlope();
            }
        }

        private void SetLineSlope()
        {
            // A flip toggles between Rising and Falling on each pass, so Execute and UnExecute
            // each switch the slope once.
            if (_isLineSlopeFlipped)
            {
                // Any slope other than Rising becomes Rising.
                if (_container.LineSlope == LineSlopes.Rising)
                {
                    _container.LineSlope = LineSlopes.Falling;
                }
                else
                {
                    _container.LineSlope = LineSlopes.Rising;
                }
            }
            else
            {
                _container.LineSlope = _container.LineSlope;
            }
        }

        public int Count
        {
            get
            {
                return 1;
            }
        }
    }
}
