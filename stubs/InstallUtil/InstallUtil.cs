// Stand-in for the installer host installutil (Mono's calls only the installers' On* methods): loads an assembly,
// creates each installer class marked [RunInstaller(true)] and installs it, or with /u uninstalls it, in a context
// holding the command line's /name=value words and the assembly's path. Usage: installutil [/u] [/name=value ...] assembly
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

public static class InstallUtil
{
    public static int Main(string[] args)
    {
        var uninstall = args.Any(a => a == "/u" || a == "/uninstall");
        var path = Path.GetFullPath(args.Last(a => !a.StartsWith("/")));
        var parameters = args.Where(a => a.StartsWith("/") && a != "/u" && a != "/uninstall").Concat(new[] { "/assemblypath=" + path }).ToArray();
        try
        {
            foreach (var type in Assembly.LoadFrom(path).GetTypes().Where(t => t.GetCustomAttributes<RunInstallerAttribute>().Any(r => r.RunInstaller)))
            {
                var installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext(null, parameters);
                if (uninstall) installer.Uninstall(new Hashtable());
                else installer.Install(new Hashtable());
                Console.WriteLine((uninstall ? "Uninstalled " : "Installed ") + type.FullName);
            }
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            return 1;
        }
    }
}
