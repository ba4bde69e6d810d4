/*
 * Undoable page addition: Execute adds the stored page through AddPage with no index, and
 * UnExecute deletes that same page object.
 */
namespace Telranor.Forms.Undo
{
    internal class InsertPageCommand : ICommand
    {
        private FormControl _form;
        private PageControl _page;

        public InsertPageCommand(FormControl form, PageControl page)
        {
            _form = form;
            _page = page;
        }

        public void Execute()
        {
            _form.AddPage(_page);
        }

        public void UnExecute()
        {
            _form.DeletePage(_page);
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
