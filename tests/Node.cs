/*
 * Builds and tears down a throwaway node: a private folder under /tmp holding a copy of the built
 * service, its Mono registry and an install, optionally inside its own network namespace on a
 * shared bridge. Every command and the service process get the same environment from
 * SetEnvironment, so they all see the node's registry and Windows folders. The usual order is
 * constructor, SetUp, StartService, then HTTP calls through Url, Send, Get and Post, and Dispose
 * last. Dispose kills every process whose command line holds the node's folder and removes the
 * namespace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSAssist.Tests
{
    /// <summary>
    /// One node on this machine, laid out as the README's start command lays it out: a copy of the built
    /// service, its own registry folder and the stand-in install with its MySQL, in the root network
    /// namespace or in one of its own.
    /// </summary>
    public sealed class Node : IDisposable
    {
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// A single client is shared by all nodes; each call blocks on .Result for at most 120 s.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        public readonly string Dir, Install, Bin, NetNs, Address;
        Process service;

        public Node(string name, int netNsIndex = 0)
        {
            Dir = "/tmp/dsassist-test/" + name;
            Install = Dir + "/ds";
            Bin = Dir + "/bin";
            if (netNsIndex > 0)
            {
                // Each namespace hangs on one bridge (not the one of stubs/node.sh, 10.214.0.0/24), so that the nodes reach each other and this machine reaches them.
                NetNs = "dstest" + netNsIndex;
                // The last octet is 10 plus the index, so index 6 gives 16; the shell runs on the
                // host because the namespace does not exist yet.
                Address = "10.213.0." + (10 + netNsIndex);
                Shell("bash " + Repo + "/stubs/netns.sh " + NetNs + " br-dstest 10.213.0.1 " + Address, false);
            }
            else Address = "127.0.0.1";
            // Ends any processes left in this folder by an earlier run before the folder is
            // deleted, so none of them keeps writing into the new copy.
            KillInstall();
            // Copies the service's build output for the test's own configuration and drops any
            // saved cfg.xml and log.txt, so the service starts without settings or an old log.
            Shell("rm -rf " + Dir + " && mkdir -p " + Dir + " && cp -r " + Repo + "/src/bin/" + Configuration() + "/net48 " + Bin + " && rm -f " + Bin + "/cfg.xml " + Bin + "/log.txt", false);
        }

        /// <summary>Lays out the stand-in install and starts its two services.</summary>
        public void SetUp() => Shell("bash " + Repo + "/stubs/dualshield/setup.sh " + Install + " " + Bin);

        public string Shell(string command, bool inNode = true, string input = null)
        {
            // With a namespace and inNode true, the command runs as ip netns exec NS bash -c;
            // otherwise it runs as plain bash -c on the host.
            var info = new ProcessStartInfo(inNode && NetNs != null ? "ip" : "bash",
                (inNode && NetNs != null ? "netns exec " + NetNs + " bash" : "") + " -c " + Quote(command))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null
            };
            SetEnvironment(info);
            using (var process = Process.Start(info))
            {
                // Closing stdin marks the end of input, so a reader such as the mariadb client
                // finishes instead of waiting for more.
                if (input != null) { process.StandardInput.Write(input); process.StandardInput.Close(); }
                // Stderr is drained asynchronously while stdout is read to the end; otherwise a
                // child that fills the stderr pipe would block while this side waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit throws with the command, its output and its errors; callers that
                // may fail on purpose append "; true" or "|| true".
                if (process.ExitCode != 0) throw new Exception(command + " failed: " + output + error.Result);
                return output;
            }
        }

        /// <summary>The node's registry, and the Windows host's folders and tools that cloning uses (stubs/windows).</summary>
        void SetEnvironment(ProcessStartInfo info)
        {
            // Mono keeps its Registry emulation under MONO_REGISTRY_PATH, which is why
            // InstallTests finds the service key as files under Dir/registry.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Dir + "/registry";
            // Makes Mono resolve Windows-style paths, with backslashes and mismatched case,
            // against the Linux file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["programfiles"] = Dir + "/programfiles";
            info.EnvironmentVariables["systemroot"] = Dir + "/windows";
            // The stub tools are placed first on PATH, so they win over system commands with the
            // same name.
            info.EnvironmentVariables["PATH"] = Repo + "/stubs/windows:" + Environment.GetEnvironmentVariable("PATH");
        }

        /// <summary>Lays out what a new Windows host has: its folders, hosts file and registry keys.</summary>
        public void SetUpWindowsHost() => Shell("bash " + Repo + "/stubs/windows/host.sh " + Dir, false);

        public string Sql(string sql) =>
            Shell("mariadb --socket=" + Install + "/mysql/mysql.sock -u root -N -B dualshield", input: sql);

        public void StartService()
        {
            // Started in Bin so the relative DSAssist.exe resolves; in a namespace, Mono runs
            // under ip netns exec.
            var info = new ProcessStartInfo(NetNs != null ? "ip" : "mono", (NetNs != null ? "netns exec " + NetNs + " mono " : "") + "DSAssist.exe")
            {
                UseShellExecute = false, WorkingDirectory = Bin
            };
            SetEnvironment(info);
            service = Process.Start(info);
            WaitFor(() => Answers(), 60, "the service to answer on 8097");
        }

        public void StopService()
        {
            if (service == null || service.HasExited) return;
            // Sent from the host shell; this works for a process inside a namespace too, because
            // the namespace separates only the network.
            Shell("kill -TERM " + service.Id, false);
            Assert.True(service.WaitForExit(30000), "the service did not stop");
            service = null;
        }

        public bool Answers()
        {
            // Any HTTP reply counts as answering, whatever its status; only a refused connection
            // or a timeout throws and gives false.
            try { Send(new HttpRequestMessage(HttpMethod.Options, Url("post/x"))); return true; }
            catch (Exception) { return false; }
        }

        public string Url(string route) => "http://" + Address + ":8097/api/" + route;

        public HttpResponseMessage Send(HttpRequestMessage request) => http.SendAsync(request).Result;

        public string Get(string route) => Send(new HttpRequestMessage(HttpMethod.Get, Url(route))).Content.ReadAsStringAsync().Result;

        public HttpResponseMessage PostResponse(string route, string json) =>
            Send(new HttpRequestMessage(HttpMethod.Post, Url(route)) { Content = new StringContent(json, Encoding.UTF8, "application/json") });

        public string Post(string route, string json = "{}")
        {
            var response = PostResponse(route, json);
            Assert.Equal(200, (int)response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        public string Log => File.Exists(Bin + "/log.txt") ? File.ReadAllText(Bin + "/log.txt") : "";

        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // The condition runs before the deadline is checked, so it is tried at least once even
            // with zero seconds. It is then polled every 250 ms, and any exception it throws ends
            // the wait.
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Waited " + seconds + " s for " + what);
                Thread.Sleep(250);
            }
        }

        void KillInstall()
        {
            // For a folder such as /tmp/dsassist-test/x the pattern is [/]tmp/dsassist-test/x/.
            // The regex still matches that path, but the pkill and pgrep command lines hold the
            // bracket form, so they never match themselves. The trailing slash keeps node x from
            // matching node x2.
            var pattern = "'[" + Dir[0] + "]" + Dir.Substring(1) + "/'";
            // Sends TERM, polls up to 50 times at 0.2 s intervals and exits as soon as nothing
            // matches; otherwise it sends KILL. The final true keeps Shell from throwing.
            Shell("pkill -f " + pattern + "; for i in $(seq 50); do pgrep -f " + pattern + " > /dev/null || exit 0; sleep 0.2; done; pkill -9 -f " + pattern + "; true", false);
            WaitFor(() => Shell("pgrep -f " + pattern + " || true", false).Trim() == "", 30, "the node's processes to end");
        }

        public void Dispose()
        {
            StopService();
            KillInstall();
            // Removes the namespace, its veth end and the bridge, ignoring whichever of these is
            // already gone.
            if (NetNs != null) Shell("ip netns del " + NetNs + "; ip link del v-" + NetNs + " 2>/dev/null; ip link del br-dstest 2>/dev/null; true", false);
        }

        /// <summary>
        /// Wraps the string in single quotes for bash, turning each inner ' into '\'' : it's
        /// becomes 'it'\''s'.
        /// </summary>
        static string Quote(string s) => "'" + s.Replace("'", "'\\''") + "'";

        /// <summary>
        /// The base directory is …/bin/Debug/net48/, so the parent of the trimmed folder gives
        /// Debug, and the node copies src/bin/Debug/net48.
        /// </summary>
        static string Configuration() => new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "start.sh"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
