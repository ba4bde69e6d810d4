/*
 * Deletes a file without throwing: any failure is logged with its path and gives false. A file
 * that does not exist gives true, because File.Delete does not throw for a missing file.
 */
using System;
using System.IO;
using NLog;

namespace Telranor.Forms
{
    public static class Files
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deleting file: " + path);
                return false;
            }
        }
    }
}
