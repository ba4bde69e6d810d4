/*
 * Undoable page deletion on a form control. The index is captured at construction, so UnExecute
 * puts the same page object back at its original position.
 */
namespace Telranor.Forms.Undo
{
    internal class DeletePageCommand : ICommand
    {
        private FormControl _form;
        private PageControl _page;
        private int _pageIndex;

        public DeletePageCommand(FormControl form, PageControl page, int pageIndex)
        {
            _form = form;
            _page = page;
            _pageIndex = pageIndex;
        }

        public void Execute()
        {
            _form.DeletePage(_page);
        }

        public void UnExecute()
        {
            _form.AddPage(_page, _pageIndex);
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
