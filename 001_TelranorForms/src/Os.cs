/*
 * Maps the Windows version reported by Environment.OSVersion to an OsTypes value using its major
 * and minor numbers.
 */
using System;

namespace Telranor.Forms
{
    public static class Os
    {
        public static OsTypes GetOs()
        {
            Version version = Environment.OSVersion.Version;
            // Only majors 5 and 6 are decoded: 5.0 is Win2000, 5.1 and 5.2 both count as WinXP,
            // and 6.0, 6.1 and 6.2 are Vista, 7 and 8. Any other pair, for example 6.3 or 10.0,
            // falls through a break to Unknown.
            switch (version.Major)
            {
                case 5:
                    switch (version.Minor)
                    {
                        case 0:
                            return OsTypes.Win2000;
                        case 1:
                            return OsTypes.WinXP;
                        case 2:
                            return OsTypes.WinXP;
                    }
                    break;
                case 6:
                    switch (version.Minor)
                    {
                        case 0:
                            return OsTypes.WinVista;
                        case 1:
                            return OsTypes.Win7;
                        case 2:
                            return OsTypes.Win8;
                    }
                    break;
            }
            return OsTypes.Unknown;
        }

        public enum OsTypes
        {
            Unknown = 0,
            Win2000 = 1,
            WinXP = 2,
            WinVista = 3,
            Win7 = 4,
            Win8 = 5,
            Windows10 = 6,
            Windows11 = 7,
        }
    }
}
