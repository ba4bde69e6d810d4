/*
 * Lets one form go to several outputs by passing each print request to every child printer in list
 * order.
 */
using System.Collections.Generic;

namespace Telranor.Printing.Printers.Misc
{
    internal class GroupPrinter : BasePrinter, IGroupPrinter, IPrinter
    {
        private List<IPrinter> _childPrinters = new List<IPrinter>();
        public List<IPrinter> ChildPrinters { get { return _childPrinters; } }

        public string Details 
        { 
            get 
            { 
                return string.Format("{0} Items", ChildPrinters.Count); 
            } 
        }
        
        public GroupPrinter(LegacyPrinter legacyPrinter)
            : base(legacyPrinter)
        {
            _childPrinters = new List<IPrinter>();
        }

        /// <summary>
        /// Every child is started even after one fails, since &amp;= does not short-circuit. The
        /// result is true only if all children queued their jobs, and it is true for an empty
        /// group.
        /// </summary>
        public bool StartPrinting(string fileToPrint, string createdBy, string documentName)
        {
            var success = true;
            foreach (var printer in ChildPrinters)
            {
                success &= printer.StartPrinting(fileToPrint, createdBy, documentName);
            }

            return success;
        }
    }
}
