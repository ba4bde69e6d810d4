namespace Telranor.Forms.Undo
{
    /// <summary>
    /// Manager class to maintain pending commands for Undo and Redo operation
    /// Commands are added using AddCommand(). Undo() and Redo() handle the forwarding
    /// and backtracking through the command stack.
    /// Adding a new command clears the "redo" stack, since the command chain has changed.
    /// </summary>
    public class Manager
    {
        private LimitedStack<ICommand> _undoCommands;
        private LimitedStack<ICommand> _redoCommands;
        private const int UNDO_STACK_SIZE = 100;

        public Manager()
        {
            _undoCommands = new LimitedStack<ICommand>(UNDO_STACK_SIZE);
            _redoCommands = new LimitedStack<ICommand>(UNDO_STACK_SIZE);
        }

        public void Reset()
        {
            _undoCommands.Clear();
            _redoCommands.Clear();
        }

        public void AddCommand(ICommand command)
        {
            if (command.Count <= 0)
            {
                return;
            }

            _undoCommands.Push(command);
            _redoCommands.Clear();
        }

        public bool IsUndoAvailable()
        {
            return _undoCommands.Count > 0;
        }

        public bool IsRedoAvailable()
        {
            return _redoCommands.Count > 0;
        }

        public void Undo(int levels = 1)
        {
            for (int i = 0; i < levels; i++)
            {
                if (_undoCommands.Count > 0)
                {
                    ICommand command = _undoCommands.Pop();
                    command.UnExecute();
                    _redoCommands.Push(command);
                }
            }
        }

        public void Redo(int levels = 1)
        {
            for (int i = 0; i < levels; i++)
            {
                if (_redoCommands.Count > 0)
                {
                    ICommand command = _redoCommands.Pop();
                    command.Execute();
                    _undoCommands.Push(command);
                }
            }
        }
    }
}
