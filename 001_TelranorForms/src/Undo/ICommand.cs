/*
 * Contract for an undoable command: Execute applies it, UnExecute reverses it, and Count exposes a
 * number.
 */
namespace Telranor.Forms.Undo
{
    public interface ICommand
    {
        void Execute();

        void UnExecute();
        int Count { get; }
    }
}
