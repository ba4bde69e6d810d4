/*
 * During setup, makes sure a shared forms folder exists under the machine-wide application data
 * directory and gives the built-in Users group modify rights on it. The rights are inherited by
 * every subfolder and file created inside it.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;

namespace FormViewerInstaller.CustomActions
{
    [RunInstaller(true)]
    public class PermissionGranter : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            // Runs the base installer's own install steps before the folder is touched.
            base.Install(stateSaver);
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Fabrikam Systems", "Forms");

            // CreateDirectory would also succeed on an existing folder, so this check only skips a
            // redundant call.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var di = new DirectoryInfo(path);
            var security = di.GetAccessControl();
            // Users may read, write and delete the viewer's files, not take them over or change who may.
            var rule = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            // The new rule is merged into the ACL just read from the folder, so its existing
            // entries are kept when SetAccessControl writes the combined list back.
            security.AddAccessRule(rule);
            di.SetAccessControl(security);
        }
    }
}
