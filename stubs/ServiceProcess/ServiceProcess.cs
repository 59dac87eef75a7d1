// Stand-in for the Windows service control manager (System.ServiceProcess), which these machines lack.
// Mono loads this assembly in place of its own when it lies beside the exe or in MONO_PATH.
// The table of services is the one Windows keeps in the registry: the keys under
// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\<name> with DisplayName and ImagePath.
// Start runs the ImagePath command line and keeps the process id in the key's ProcessId value.
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public enum ServiceAccount { LocalSystem = 2 }

    public enum ServiceStartMode { Automatic = 2 }

    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args) { }

        protected virtual void OnStop() { }

        /// <summary>Starts the service, then waits for Ctrl-C or SIGTERM and stops it.</summary>
        public static void Run(ServiceBase service)
        {
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            service.OnStart(new string[0]);
            UnixSignal.WaitAny(signals);
            service.OnStop();
            service.Dispose();
        }
    }

    public class ServiceController : Component
    {
        internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        public ServiceController(string name) { ServiceName = name; }

        public string ServiceName { get; }

        public string DisplayName => (string)Read("DisplayName") ?? ServiceName;

        /// <summary>Read once, then kept until Refresh, as the service manager's controller keeps it.</summary>
        public ServiceControllerStatus Status => (status ?? (status = LiveStatus)).Value;

        private ServiceControllerStatus? status;

        private ServiceControllerStatus LiveStatus =>
            IsAlive(Convert.ToInt32(Read("ProcessId") ?? 0)) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

        public bool CanStop => Status == ServiceControllerStatus.Running;

        public static ServiceController[] GetServices()
        {
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey))
                return services == null ? new ServiceController[0]
                    : services.GetSubKeyNames().Select(n => new ServiceController(n)).Where(s => s.Read("ImagePath") != null)
                        // Mono's registry lower-cases key names: a service installed here keeps its name's case in a value.
                        .Select(s => new ServiceController((string)s.Read("ServiceName") ?? s.ServiceName)).ToArray();
        }

        public void Refresh() { status = null; }

        public void WaitForStatus(ServiceControllerStatus desired)
        {
            for (Refresh(); Status != desired; Refresh()) System.Threading.Thread.Sleep(250);
        }

        /// <summary>Runs the ImagePath command line; returns before the program is ready.</summary>
        public void Start()
        {
            if (LiveStatus == ServiceControllerStatus.Running)
                throw new InvalidOperationException("Service " + ServiceName + " is already running");
            var words = SplitCommandLine((string)Read("ImagePath") ?? throw new InvalidOperationException("Service " + ServiceName + " was not found"));
            var program = words[0] = words[0].Replace('\\', '/');
            if (IsAssembly(program)) words.Insert(0, "mono");
            // Started apart from the caller, as the service manager starts it; its own input and output go nowhere.
            // Windows runs a program file without an execute bit (one unpacked from a zip has none).
            var script = "chmod +x \"$0\" 2>/dev/null; \"$0\" \"$@\" </dev/null >/dev/null 2>&1 & echo $!";
            var shell = new ProcessStartInfo("/bin/sh", "-c " + Quote(script) + " " + string.Join(" ", words.Select(Quote))) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(program) };
            using (var process = Process.Start(shell))
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, true))
                key.SetValue("ProcessId", int.Parse(process.StandardOutput.ReadToEnd().Trim()), RegistryValueKind.DWord);
        }

        /// <summary>Asks the service's process to end and gives it half a minute to do so.</summary>
        public void Stop()
        {
            if (LiveStatus != ServiceControllerStatus.Running)
                throw new InvalidOperationException("Service " + ServiceName + " is not running");
            Syscall.kill(Convert.ToInt32(Read("ProcessId")), Signum.SIGTERM);
            for (var i = 0; i < 300 && LiveStatus == ServiceControllerStatus.Running; i++) System.Threading.Thread.Sleep(100);
        }

        private object Read(string value)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName))
                return key?.GetValue(value);
        }

        private static bool IsAlive(int pid)
        {
            try { return pid > 0 && File.ReadAllText("/proc/" + pid + "/stat").Split(')').Last().Trim()[0] != 'Z'; }
            catch (IOException) { return false; }
        }

        private static bool IsAssembly(string path)
        {
            try
            {
                using (var file = File.OpenRead(path))
                    return file.ReadByte() == 'M' && file.ReadByte() == 'Z';
            }
            catch (IOException) { return false; }
        }

        /// <summary>Splits a Windows command line: blanks separate words, double quotes group them.</summary>
        private static System.Collections.Generic.List<string> SplitCommandLine(string line)
        {
            var words = new System.Collections.Generic.List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }

        private static string Quote(string word) => "'" + word.Replace("'", "'\\''") + "'";
    }

    public class ServiceProcessInstaller : ComponentInstaller
    {
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public override void CopyFromComponent(IComponent component) { }
    }

    /// <summary>Installing adds the service's key, its ImagePath the installed assembly; uninstalling removes it.</summary>
    public class ServiceInstaller : ComponentInstaller
    {
        public string ServiceName { get; set; }
        public ServiceStartMode StartType { get; set; }

        public override void CopyFromComponent(IComponent component) { }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            using (var key = Registry.LocalMachine.CreateSubKey(ServiceController.ServicesKey + "\\" + ServiceName))
            {
                key.SetValue("ServiceName", ServiceName);
                key.SetValue("DisplayName", ServiceName);
                key.SetValue("ImagePath", "\"" + Context.Parameters["assemblypath"] + "\"", RegistryValueKind.ExpandString);
                key.SetValue("Start", (int)StartType, RegistryValueKind.DWord);
                key.SetValue("Type", 16, RegistryValueKind.DWord);
            }
        }

        /// <summary>Stops the service when it runs, then removes its key.</summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            var service = new ServiceController(ServiceName);
            if (service.Status == ServiceControllerStatus.Running) service.Stop();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceController.ServicesKey + "\\" + ServiceName, false);
        }
    }
}
