/*
 * Undoable removal of a control from a canvas: Execute removes it and UnExecute puts it back.
 */
using System.Windows.Controls;

namespace Telranor.Forms.Undo
{
    internal class DeleteCommand : ICommand
    {
        private Canvas _canvas;
        private UserControl _control;

        public DeleteCommand(Canvas canvas, UserControl control)
        {
            _canvas = canvas;
            _control = control;
        }

        public void Execute()
        {
            _canvas.Children.Remove(_control);
        }

        public void UnExecute()
        {
            // The check keeps the control from being added twice, which WPF rejects. A restored
            // control goes to the end of the canvas's children.
            if (_canvas.Children.Contains(_control) == false)
            {
                _canvas.Children.Add(_control);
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
