/*
 * Stand-in for wyUpdate.exe, the outside updater that Telranor.UpdateManager runs from the folder of its
 * assembly with /quickcheck /noerr (and proxy/server flags). It does the quick check alone: the update server is
 * the file named by -server="..." and holds the newest version as text (e.g. 1.2.0.0); the installed version is
 * the file version of FormViewer.exe beside this program. Exit code 2 when the server's version is newer, 0 when
 * it is not, 1 without -server, without that file or with a version that cannot be read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Telranor.Stubs
{
    internal static class Program
    {
        private const string SERVER_ARGUMENT = "-server=";

        private static int Main(string[] args)
        {
            string serverPath = args.Where(arg => arg.StartsWith(SERVER_ARGUMENT))
                .Select(arg => arg.Substring(SERVER_ARGUMENT.Length).Trim('"')).FirstOrDefault();
            try
            {
                var newest = new Version(File.ReadAllText(serverPath).Trim());
                string installedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FormViewer.exe");
                var installed = new Version(FileVersionInfo.GetVersionInfo(installedPath).FileVersion);
                return newest > installed ? 2 : 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }
}
