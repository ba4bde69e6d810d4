/*
 * Describes one email attachment: file path, original name and auto-delete flag.
 */
namespace Telranor.Printing.Printers.Op
{
    class Attachment
    {
        public string Path { get; set; }
        public string OriginalFileName { get; set; }
        public bool AutoDelete { get; set; }
    }
}
