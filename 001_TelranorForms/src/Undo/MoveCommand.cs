/*
 * Undoable move of a container by a fixed offset from its current position. With TopLeft (10,20)
 * and offset (5,-3), Execute moves it to (15,17) and UnExecute moves it back to (10,20).
 */
using System.Windows;

namespace Telranor.Forms.Undo
{
    internal class MoveCommand : ICommand
    {
        private ContainerControl _container;
        private Vector _offset;

        public MoveCommand(ContainerControl container, Vector offset)
        {
            _container = container;
            _offset = offset;
        }

        public void Execute()
        {
            _container.MoveTo(_container.TopLeft + _offset);
        }

        public void UnExecute()
        {
            _container.MoveTo(_container.TopLeft - _offset);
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
