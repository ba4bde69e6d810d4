/*
 * Undoable addition of a control to a canvas, the reverse of DeleteCommand: Execute adds the
 * control and UnExecute removes it.
 */
using System.Windows.Controls;

namespace Telranor.Forms.Undo
{
    internal class InsertCommand : ICommand
    {
        private Canvas _canvas;
        private UserControl _control;

        public InsertCommand(Canvas canvas, UserControl control)
        {
            _canvas = canvas;
            _control = control;
        }

        public void Execute()
        {
            // Skipping a control that is already present lets Execute run again on redo without
            // adding the control twice.
            if (_canvas.Children.Contains(_control) == false)
            {
                _canvas.Children.Add(_control);
            }
        }

        public void UnExecute()
        {
            _canvas.Children.Remove(_control);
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
