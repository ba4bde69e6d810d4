/*
 * Holds one email to create: recipient lists, subject, body, attachments and an auto-send flag; it
 * carries data only, with no behaviour.
 */
using System.Collections.Generic;

namespace Telranor.Printing.Printers.Op
{
    class CreateEmail 
    {
        public List<string> To { get; set; }
        public List<string> Cc { get; set; }
        public List<string> Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<Attachment> Attachments { get; set; }
        public bool AutoSend { get; set; }
    }
}
