/*
 * Delegate notified when a command is added to the undo history.
 */
namespace Telranor.Forms.Undo
{
    public delegate void OnAddUndoCommandHandler(ICommand command);
}
