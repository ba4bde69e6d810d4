/*
 * Groups several undo commands into one step. Execute runs them in the order added, and UnExecute
 * reverses them from last to first. Count reports the number of parts, so an empty batch has Count
 * 0 and the undo manager ignores it.
 */
using System.Collections.Generic;

namespace Telranor.Forms.Undo
{
    internal class BatchCommand : ICommand
    {
        private List<ICommand> _commands;

        public BatchCommand()
        {
            _commands = new List<ICommand>();  
        }

        public void AddCommand(ICommand command)
        {
            _commands.Add(command);
        }

        public void Execute()
        {
            foreach (ICommand command in _commands)
            {
                command.Execute();
            }
        }

        public void UnExecute()
        {
            for (int i = _commands.Count - 1; i >= 0; i--)
            {
                _commands[i].UnExecute();
            }
        }

        public int Count
        {
            get
            {
                return _commands.Count;
            }
        }
    }
}
