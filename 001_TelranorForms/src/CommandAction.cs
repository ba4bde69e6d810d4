namespace Telranor.Forms
{
    /// <summary>
    /// These define the Action to take when a command object is created.
    /// </summary>
    public enum CommandAction
    {
        /// <summary>
        /// The action is not defined.
        /// </summary>
        Undefined,

        /// <summary>
        /// Open a form in the container.
        /// </summary>
        Open,
        /// <summary>
        /// Save a form from the database to a file.
        /// </summary>
        SaveToFileFromDatabase,

        /// <summary>
        /// Print from the current container based on the printer settings.
        /// </summary>
        Print,

        /// <summary>
        /// Save to the database from a file.
        /// </summary>
        SaveToDatabaseFromFile,

        /// <summary>
        /// Export the form to a PDF.
        /// </summary>
        ExportToPdf,
    }
}
