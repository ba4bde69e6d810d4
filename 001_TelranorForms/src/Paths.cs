/*
 * Builds the application's folder locations from Windows special folders plus fixed directory
 * names, and finds free file names for saving. The data, temp, cache and HL7 folders all sit under
 * common application data, in a Builder or Viewer branch chosen by Settings.Mode, so Settings must
 * be initialized before they are used. None of these methods create directories or files; the
 * unique-path helpers only compute names.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Telranor.Forms
{
    public static class Paths
    {
        public const string GENERAL_DEVICES_DIRECTORY_NAME = "Contoso Instruments";
        public const string FORMS_DIRECTORY_NAME = "Forms";
        public const string BUILDER_DIRECTORY_NAME = "Builder";
        public const string VIEWER_DIRECTORY_NAME = "Viewer";
        public const string TEMP_DIRECTORY_NAME = "Temp";
        public const string CACHE_DIRECTORY_NAME = "Cache";
        public const string HL7_DIRECTORY_NAME = "HL7";

        public static string GetTempDirectory()
        {
            return Path.Combine(GetDataDirectory(), TEMP_DIRECTORY_NAME);
        }

        public static string GetCacheDirectory()
        {
            return Path.Combine(GetDataDirectory(), CACHE_DIRECTORY_NAME);
        }

        public static string GetDefaultHl7Directory()
        {
            return Path.Combine(GetDataDirectory(), HL7_DIRECTORY_NAME);
        }

        public static string GetDataDirectory()
        {
            // Any mode other than Build uses the Viewer branch, giving CommonApplicationData, then
            // GENERAL_DEVICES_DIRECTORY_NAME, then Forms, then Viewer.
            string subdirectory = (Settings.Mode == Modes.Build) ? BUILDER_DIRECTORY_NAME : VIEWER_DIRECTORY_NAME;
            return Path.Combine(Path.Combine(GetGdAppDataDirectory(), FORMS_DIRECTORY_NAME), subdirectory);
        }

        public static string GetGdAppDataDirectory()
        {
            return Path.Combine(GetAppDataDirectory(), GENERAL_DEVICES_DIRECTORY_NAME);
        }

        public static string GetGdProgramFilesDirectory()
        {
            return Path.Combine(GetProgramFilesDirectory(), GENERAL_DEVICES_DIRECTORY_NAME);
        }

        public static string GetAppDataDirectory()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        public static string GetProgramFilesDirectory()
        {
            //Using ProgramFilesX86 for backwards-compatibility with legacy (32bit) systems
            var result = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            // GetFolderPath returns an empty string when a special folder is unavailable; in that
            // case the plain Program Files folder is used.
            if (string.IsNullOrEmpty(result))
            {
                //See notes on API at https://docs.microsoft.com/en-us/dotnet/api/system.environment.getfolderpath?view=netframework-4.7.2
                result = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }

            return result;
        }

        public static string GetSystemX86Directory()
        {
            string systemPath = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);

            // Same fallback as above, this time to the plain System folder.
            if (string.IsNullOrEmpty(systemPath))
            {
                //See notes on API at https://docs.microsoft.com/en-us/dotnet/api/system.environment.getfolderpath?view=netframework-4.7.2
                systemPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            }

            return systemPath;
        }

        public static bool GetUniquePath(string path, out string uniquePath)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                uniquePath = null;
                return false;
            }

            // If the original path isn't taken, return it
            if (!File.Exists(path))
            {
                uniquePath = path;
                return true;
            }

            // Extract directory, filename and extension
            string directory = Path.GetDirectoryName(path) ?? "";
            string filename = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);

            // Strip any existing " (N)" suffix to avoid "Report (1) (1)"
            string baseName = Regex.Replace(filename, @"\s*\(\d+\)$", "");

            // Check for increasingly unique paths up to N
            for (int i = 1; i <= 1000; i++)
            {
                // If "Report (2).pdf" is taken, the suffix is stripped to "Report" and the loop
                // tries "Report (1).pdf", then "Report (2).pdf", and so on, so a lower free number
                // can be chosen.
                var incrementedName = Path.Combine(directory, $"{baseName} ({i}){extension}");
                // The name is free only at the moment of this check; nothing reserves it.
                if (!File.Exists(incrementedName))
                {
                    uniquePath = incrementedName;
                    return true;
                }
            }

            // Fallback - none of them are unique (!)
            uniquePath = null;
            // Returns false with a null path once the numbers 1 through 1000 are all taken.
            return false;
        }

        public static bool GetUniqueGuidPath(string path, out string uniquePath)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                uniquePath = null;
                return false;
            }

            // GetDirectoryName returns null for a root path, hence the empty-string fallback.
            string directory = Path.GetDirectoryName(path) ?? "";
            string extension = Path.GetExtension(path);

            // The original file name is dropped and only its folder and extension are kept. The
            // path is not checked for existence and relies on a new GUID not being in use, so
            // non-blank input always returns true.
            uniquePath = Path.Combine(directory, $"{Guid.NewGuid()}{extension}");
            return true;
        }
    }
}
