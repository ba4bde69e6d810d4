/*
 * Turns the process command line into typed options that the rest of the program reads. Parse()
 * fetches the arguments and walks them once in the private overload. That overload maps the
 * action, edit mode and database type words to enums through three small switch helpers. Each
 * argument is a key=value pair matched by its prefix, apart from the bare start_minimized flag,
 * and unrecognised arguments are only logged. When no action word is recognised, a lone argument
 * is taken as the file path, and a .gdf or .gdt extension then selects Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;

namespace Telranor.Forms
{
    public class CommandArguments
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Starts as Undefined and stays so unless an action= argument names a known word.
        /// </summary>
        public CommandAction Action { get; set; }
        public string FormGuid { get; set; }
        /// <summary>
        /// Null unless a form_id= value parses as an int.
        /// </summary>
        public int? FormId { get; set; }
        public string SaveEventGuid { get; set; }
        public string FilePath { get; set; }
        public string ExportPath { get; set; }
        public string DatabasePath { get; set; }
        public string PrinterServer { get; set; }
        public string PrinterName { get; set; }
        /// <summary>
        /// Null until a gd_printer_ids= argument is seen.
        /// </summary>
        public List<int> GdPrinterIds { get; set; }
        /// <summary>
        /// Holds the enum's default value until an edit_mode= argument arrives.
        /// </summary>
        public EditMode EditMode { get; set; }
        public bool DeleteFile { get; set; }
        public string KeyValueString { get; set; }
        public bool StartMinimized { get; set; }
        public bool EbridgeMode { get; set; }
        public string SaveDirectory { get; set; }
        public string ReferenceId { get; set; }
        public string MySqlIp { get; set; }
        /// <summary>
        /// Null when no database_type= argument is given or its word is unknown.
        /// </summary>
        public DatabaseType? DatabaseType { get; set; }

        public CommandArguments()
        {
            Action = CommandAction.Undefined;
        }

        /// <summary>
        /// Reads Environment.GetCommandLineArgs, whose first element is the program path, and then
        /// applies the file-extension fallback.
        /// </summary>
        public void Parse()
        {
            string[] args = Environment.GetCommandLineArgs();
            Parse(args);

            // Fallback for launches with no recognised action, such as opening a file directly.
            // With exactly two elements (program path plus one argument), that argument becomes
            // FilePath and replaces any path= value.
            if (Action == CommandAction.Undefined)
            {
                if (args.Length == 2)
                {
                    FilePath = args[1];
                }

                // Path.GetExtension gives null for a null path, so an absent FilePath leaves
                // Action Undefined. The lowering makes the check case-insensitive, e.g. "Form.GDF"
                // yields ".gdf" and Action becomes Open.
                string extension = Path.GetExtension(FilePath);
                if (extension != null)
                {
                    extension = extension.ToLower();
                }
                if (extension == ".gdf" || extension == ".gdt")
                {
                    Action = CommandAction.Open;
                }
            }
        }

        private void Parse(string[] args)
        {
            _logger.Log(LogLevel.Info, "Command arguments:");

            // Starts at 1 to skip the program path. Keys are tested in order with StartsWith and
            // each argument takes at most one branch; a key repeated later overwrites the earlier
            // value.
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                _logger.Log(LogLevel.Info, "\t" + arg);

                if (arg.StartsWith("action="))
                {
                    // An unknown word maps to Undefined, which lets the extension fallback in
                    // Parse() still run.
                    Action = StringToAction(MiscExtensions.TrimStart(arg, "action="));
                }
                else if (arg.StartsWith("form_guid="))
                {
                    FormGuid = MiscExtensions.TrimStart(arg, "form_guid=");
                }
                else if (arg.StartsWith("form_id="))
                {
                    int formId;
                    // A value that fails int.TryParse is ignored, and FormId keeps its previous
                    // value (null if unset).
                    if (int.TryParse(MiscExtensions.TrimStart(arg, "form_id="), out formId))
                    {
                        FormId = formId;
                    }
                }
                else if (arg.StartsWith("save_event_guid="))
                {
                    SaveEventGuid = MiscExtensions.TrimStart(arg, "save_event_guid=");
                }
                else if (arg.StartsWith("path="))
                {
                    FilePath = MiscExtensions.TrimStart(arg, "path=");
                }
                else if (arg.StartsWith("database_path="))
                {
                    DatabasePath = MiscExtensions.TrimStart(arg, "database_path=");
                }
                else if (arg.StartsWith("export_path="))
                {
                    ExportPath = MiscExtensions.TrimStart(arg, "export_path=");
                }
                else if (arg.StartsWith("printer_server="))
                {
                    PrinterServer = MiscExtensions.TrimStart(arg, "printer_server=");
                }
                else if (arg.StartsWith("printer_name="))
                {
                    PrinterName = MiscExtensions.TrimStart(arg, "printer_name=");
                }
                else if (arg.StartsWith("gd_printer_ids="))
                {
                    // The list is rebuilt on each gd_printer_ids= argument rather than merged.
                    // Pieces from Conversion.StringToList that are not integers are skipped, so
                    // "1,x,3" keeps 1 and 3 if the list is split at the commas.
                    List<string> printerIdStrings = Conversion.StringToList(MiscExtensions.TrimStart(arg, "gd_printer_ids="), ",");
                    GdPrinterIds = new List<int>();
                    foreach (string printerIdString in printerIdStrings)
                    {
                        int printerId;
                        if (int.TryParse(printerIdString, out printerId))
                        {
                            GdPrinterIds.Add(printerId);
                        }
                    }
                }
                else if (arg.StartsWith("edit_mode="))
                {
                    this.EditMode = StringToEditMode(MiscExtensions.TrimStart(arg, "edit_mode="));
                }
                else if (arg.StartsWith("delete_file="))
                {
                    bool deleteFile;
                    // bool.TryParse accepts true or false in any letter case; anything else leaves
                    // DeleteFile unchanged.
                    if (bool.TryParse(MiscExtensions.TrimStart(arg, "delete_file="), out deleteFile))
                    {
                        DeleteFile = deleteFile;
                    }
                }
                else if (arg.StartsWith("key_values="))
                {
                    KeyValueString = MiscExtensions.TrimStart(arg, "key_values=");
                }
                else if (arg == "start_minimized")
                {
                    // Unlike the other options this is a bare word with no value, so its presence
                    // alone sets the flag.
                    StartMinimized = true;
                }
                else if (arg.StartsWith("ebridge_mode="))
                {
                    bool ebridgeMode;
                    if (bool.TryParse(MiscExtensions.TrimStart(arg, "ebridge_mode="), out ebridgeMode))
                    {
                        EbridgeMode = ebridgeMode;
                    }
                }
                else if (arg.StartsWith("save_directory="))
                {
                    SaveDirectory = MiscExtensions.TrimStart(arg, "save_directory=");
                }
                else if (arg.StartsWith("reference_id="))
                {
                    ReferenceId = MiscExtensions.TrimStart(arg, "reference_id=");
                }
                else if (arg.StartsWith("mysql_ip="))
                {
                    MySqlIp = MiscExtensions.TrimStart(arg, "mysql_ip=");
                }
                else if (arg.StartsWith("database_type="))
                {
                    this.DatabaseType = StringToDatabaseType(MiscExtensions.TrimStart(arg, "database_type="));
                }
            }
        }

        private CommandAction StringToAction(string actionString)
        {
            // A switch on a string compares exactly, so "Print" or "PRINT" falls to Undefined.
            switch (actionString)
            {
                case "print":
                    return CommandAction.Print;
                case "open":
                    return CommandAction.Open;
                case "save_to_file_from_database":
                    return CommandAction.SaveToFileFromDatabase;
                case "save_to_database_from_file":
                    return CommandAction.SaveToDatabaseFromFile;
                case "export_to_pdf":
                    return CommandAction.ExportToPdf;
                default:
                    return CommandAction.Undefined;
            }
        }

        private EditMode StringToEditMode(string editModeString)
        {
            // Any other word, including an empty one, gives Unlocked, the same result as
            // "unlocked".
            switch (editModeString)
            {
                case "unlocked":
                    return Telranor.Forms.EditMode.Unlocked;
                case "locked":
                    return Telranor.Forms.EditMode.Locked;
                case "always_locked":
                    return Telranor.Forms.EditMode.AlwaysLocked;
                default:
                    return Telranor.Forms.EditMode.Unlocked;
            }
        }

        private DatabaseType? StringToDatabaseType(string databaseTypeString)
        {
            // Returns null rather than an enum member for an unknown word, which keeps
            // DatabaseType null just as when the argument is absent.
            switch (databaseTypeString)
            {
                case "mysql":
                    return Telranor.Forms.DatabaseType.MySql;
                case "firebird":
                    return Telranor.Forms.DatabaseType.Firebird;
                case "telbevo":
                    return Telranor.Forms.DatabaseType.TelbeVo;
                default:
                    return null;
            }
        }
    }
}
