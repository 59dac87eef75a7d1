/*
 * Runs the service's installer through Mono's installutil inside a fresh node, then checks the
 * registry file, the service's process and its HTTP answers. The first test installs, reinstalls
 * over a running and then a stopped service, and uninstalls; the second runs only the uninstall
 * clean-up of InstallerActions.dll.
 */
using System.IO;
using Xunit;

namespace DSAssist.Tests
{
    /// <summary>The installer classes as the installer host calls them: installutil beside the service's exe.</summary>
    public class InstallTests
    {
        /// <summary>
        /// Takes the digits of the int value named ProcessId from the registry's values.xml; if the
        /// value is missing, int.Parse gets an empty string and throws.
        /// </summary>
        static int ProcessId(string key) =>
            int.Parse(System.Text.RegularExpressions.Regex.Match(File.ReadAllText(key), "name=\"ProcessId\"\\s*type=\"int\">(\\d+)<").Groups[1].Value);

        /// <summary>
        /// A process counts as ended when its /proc stat file is gone, or when its state letter,
        /// which follows the closing parenthesis of the command name, is Z: the process has exited
        /// but is not yet reaped.
        /// </summary>
        static bool Ended(int pid) => !File.Exists("/proc/" + pid + "/stat") || File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ");

        [Fact]
        public void InstallStartsTheServiceReinstallReplacesItUninstallRemovesIt()
        {
            using (var node = new Node("install"))
            {
                var key = node.Dir + "/registry/LocalMachine/system/currentcontrolset/services/dualshield assistant/values.xml";
                node.Shell("cd " + node.Bin + " && mono installutil.exe DSAssist.exe");
                // The stored image path is the quoted exe path; the XML file escapes the quotes as
                // &quot;.
                Assert.Contains("&quot;" + node.Bin + "/DSAssist.exe&quot;", File.ReadAllText(key));
                Node.WaitFor(node.Answers, 30, "the installed service to answer");
                var first = ProcessId(key);

                node.Shell("cd " + node.Bin + " && mono installutil.exe DSAssist.exe");
                // A reinstall must leave a new process in the registry and end the old one.
                Assert.NotEqual(first, ProcessId(key));
                Assert.True(Ended(first), "the first service still runs");
                Node.WaitFor(node.Answers, 30, "the reinstalled service to answer");

                // Reinstalled while it is stopped: there is nothing to stop, and it runs again.
                var second = ProcessId(key);
                node.Shell("kill -TERM " + second, false);
                Node.WaitFor(() => Ended(second), 30, "the service to stop");
                node.Shell("cd " + node.Bin + " && mono installutil.exe DSAssist.exe");
                Node.WaitFor(node.Answers, 30, "the service reinstalled while stopped to answer");

                // After the uninstall the service's registry values are gone and nothing answers
                // on the service port.
                node.Shell("cd " + node.Bin + " && mono installutil.exe /u DSAssist.exe");
                Assert.False(File.Exists(key));
                Assert.False(node.Answers());
            }
        }

        [Fact]
        public void UninstallCleanUpDeletesAllButTheProgramFiles()
        {
            using (var node = new Node("removefiles"))
            {
                File.WriteAllText(node.Bin + "/cfg.xml", "<Settings/>");
                File.WriteAllText(node.Bin + "/log.txt", "log");
                // Passes the install folder in Windows form with a trailing backslash; the files
                // the service made are deleted, and the copied program files and web folder stay.
                node.Shell("cd " + node.Bin + " && mono installutil.exe /u '/path=" + node.Bin + "\\' InstallerActions.dll");
                Assert.False(File.Exists(node.Bin + "/cfg.xml"));
                Assert.False(File.Exists(node.Bin + "/log.txt"));
                Assert.True(File.Exists(node.Bin + "/DSAssist.exe"));
                Assert.True(File.Exists(node.Bin + "/DSAssist.exe.config"));
                Assert.True(File.Exists(node.Bin + "/MySql.Data.dll"));
                Assert.True(File.Exists(node.Bin + "/web/index.html"));
            }
        }
    }
}
