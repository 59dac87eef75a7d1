/*
 * Installer action that, after uninstall, deletes the leftover files in the install folder given
 * by the path parameter.
 */
using System.Configuration.Install;
using System.IO;
using System.Linq;

namespace InstallerActions
{
    [System.ComponentModel.RunInstaller(true)]
    public class RemoveFiles : Installer
    {
        protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
        {
            // Only top-level files are enumerated, and any file whose name contains .exe or .dll
            // is kept.
            foreach (string file in Directory.EnumerateFiles(Context.Parameters["path"].TrimEnd("\\".ToCharArray())).Where(x => !(Path.GetFileName(x).Contains(".exe") || Path.GetFileName(x).Contains(".dll"))))
            {
                File.Delete(file);
            }
        }
    }
}
