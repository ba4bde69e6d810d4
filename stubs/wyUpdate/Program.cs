/*
 * Stand-in for wyUpdate.exe, the outside updater that Telranor.UpdateManager runs from the folder of its
 * assembly with /quickcheck /noerr (and proxy/server flags). It checks nothing: it exits with the code named by
 * the environment variable WYUPDATE_EXIT_CODE (0 no update, 1 error, 2 new update, 3 cancelled), 0 when unset.
 */
using System;

namespace Telranor.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string exitCode = Environment.GetEnvironmentVariable("WYUPDATE_EXIT_CODE");
            return string.IsNullOrEmpty(exitCode) ? 0 : int.Parse(exitCode);
        }
    }
}
