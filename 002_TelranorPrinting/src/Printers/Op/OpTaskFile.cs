/*
 * Data for one task: an identifier, creation time, creator and the email to create.
 */
using System;

namespace Telranor.Printing.Printers.Op
{
    class OpTaskFile
    {
        public string Guid { get; set; }
        public DateTime CreatedTime { get; set; }
        public string CreatedBy { get; set; }
        public CreateEmail CreateEmail { get; set; }
    }
}
