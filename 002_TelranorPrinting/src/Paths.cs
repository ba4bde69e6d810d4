/*
 * Builds the file and directory locations that the printing code uses: timestamps for names, a
 * file path that does not collide with an existing file, and program data, program files and task
 * drop folders. Most folders are the system's common application data or program files folder plus
 * a fixed subdirectory. The email/fax and task drop locations are fixed absolute paths.
 */
using System;
using System.IO;

namespace Telranor.Printing
{
    class Paths
    {
        private const string BRANEZA_DIRECTORY_NAME = "BraneZa";
        private const string EMAIL_FAX_RECENT_TEMP_DIRECTORY = @"C:\CAREpoint\Email\RecentTemp";

        public static string GetTimeStamp()
        {
            // Local time, with an underscore between fields and a double underscore between date
            // and time, so the results sort by time as plain text.
            return $@"{DateTime.Now:yyyy_MM_dd__HH_mm_ss}";
        }

        public static string GetUniquePath(string path)
        {
            /*
             * If file already exists, creates a new unique path, ie if xxx.tlm exists generates, xxx (1).tlm..xxx (999).tlm
             */
            if (File.Exists(path))
            {
                string directory = Path.GetDirectoryName(path);
                string fileName = Path.GetFileNameWithoutExtension(path);
                string extension = Path.GetExtension(path);

                // Tries suffixes 1 to 999 in turn. If all of them exist, the loop ends with path
                // set to the "(999)" candidate, which is then returned even though that file
                // exists.
                for (int i = 1; i < 1000; i++)
                {
                    path = Path.Combine(directory, $"{fileName} ({i}){extension}");
                    if (!File.Exists(path))
                    {
                        return path;
                    }
                }
            }
            return path;
        }

        public static string GetGdProgramDataDirectory()
        {
            return Path.Combine(GetProgramDataDirectory(), BRANEZA_DIRECTORY_NAME);
        }

        public static string GetProgramDataDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        public static string GetFormViewerExePath()
        {
            return Path.Combine(GetGdProgramFilesDirectory(), @"Forms\Viewer\FormViewer.exe");
        }

        public static string GetGdProgramFilesDirectory()
        {
            return Path.Combine(GetProgramFilesDirectory(), BRANEZA_DIRECTORY_NAME);
        }

        public static string GetProgramFilesDirectory()
        {
            // ProgramFilesX86 is tried first. It is empty on a 32-bit system, so the code falls
            // back to ProgramFiles there.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            if (String.IsNullOrEmpty(path))
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            return path;
        }

        public static string GetEmailFaxForwardingDirectory()
        {
            return EMAIL_FAX_RECENT_TEMP_DIRECTORY;
        }

        public static string GetOpDirectory()
        {
            return @"C:\ProgramData\BraneZa\CAREpoint 3";
        }

        public static string GetOpTaskDropDirectory()
        {
            return GetOpDirectory() + @"\Task Drop";
        }
    }
}
