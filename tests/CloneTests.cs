/*
 * Drives two nodes through a whole clone using the service's HTTP routes: a link test in both
 * directions, sending the zipped install, unpacking it to a custom path, rewriting paths in
 * das.ini and server.xml, and deploying twice. The source is first given a binary log, a backup
 * folder and a file named after that folder, so the unpacked tree can show what the clone leaves
 * out and what it keeps. Each step's progress is read from get/operationStatus or get/status. The
 * result is then checked in the target's files, its registry folder, its hosts file and the cloned
 * MySQL.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DSAssist.Tests
{
    /// <summary>Cloning an install from a node that has one to a new node, each in a namespace of its own.</summary>
    public class CloneTests
    {
        /// <summary>
        /// Parses the reply of get/operationStatus; the clone steps below read its cloneStatus and
        /// deploying fields.
        /// </summary>
        static JObject Operations(Node node) => JObject.Parse(node.Get("get/operationStatus"));

        /// <summary>
        /// Turns a Unix path into the Windows form the service expects, e.g. "/tmp/t/ds" becomes
        /// "\tmp\t\ds".
        /// </summary>
        static string Win(string path) => path.Replace('/', '\\');

        /// <summary>
        /// Doubles each backslash so the Windows path can sit inside a JSON string literal:
        /// "/tmp/t/ds" becomes the text \\tmp\\t\\ds, which JSON reads back as \tmp\t\ds.
        /// </summary>
        static string Body(string path) => Win(path).Replace("\\", "\\\\");

        [Fact]
        public void InstallIsLinkTestedZippedSentUnpackedAndDeployedOnTheNewNode()
        {
            using (var source = new Node("clonesource", 3))
            using (var target = new Node("clonetarget", 4))
            {
                // The source gets a full install; the target at 494 gets only a Windows host, so
                // everything under newPath must come from the clone.
                source.SetUp();
                // A binary log in the data folder, as a replication node has one: the clone leaves it out.
                File.AppendAllText(source.Install + "/mysql/das.ini", "log-bin = clonesource.log\n");
                source.StartService();
                // The test waits until the service reports the node's own namespace address as its
                // ip, so later replies refer to that address.
                Node.WaitFor(() => (string)JObject.Parse(source.Get("get/status"))["ip"] == source.Address, 30, "the source to find its address");
                // Stopping and starting MySQL makes it read the log-bin line appended above; the
                // wait at 488 then finds the first binary log file.
                Assert.Equal("\"Stopped\"", source.Post("post/toggleMySql"));
                Assert.Equal("\"Running\"", source.Post("post/toggleMySql"));
                Node.WaitFor(() => File.Exists(source.Install + "/mysql/data/clonesource.000001"), 30, "the binary log");
                var fqdn = (string)JObject.Parse(source.Get("get/status"))["fqdn"];
                Directory.CreateDirectory(source.Install + "/DatabaseBackups");
                File.WriteAllText(source.Install + "/DatabaseBackups/DualShield_old.sql", "--");
                // Only the backup folder is left out, not another file that bears its name.
                File.WriteAllText(source.Install + "/tomcat/conf/DatabaseBackups.txt", "kept");
                target.SetUpWindowsHost();
                target.StartService();

                // The link test runs in both directions. The receive is posted on its own task
                // before the send, so both requests are open together, and its result is read only
                // after the send has answered.
                foreach (var pair in new[] { new[] { source, target }, new[] { target, source } })
                {
                    var receive = Task.Run(() => pair[1].Post("post/testReceive"));
                    Assert.Equal("true", pair[0].Post("post/testSend", "{\"Address\":\"" + pair[1].Address + "\"}"));
                    Assert.Equal("true", receive.Result);
                }

                // The target is put into receiving mode before the source is asked to send.
                Assert.Equal("true", target.Post("post/receiveClone"));
                source.Post("post/sendClone", "{\"Address\":\"" + target.Address + "\"}");
                Node.WaitFor(() => (string)Operations(target)["cloneStatus"] == "Zip File Verified", 120, "the clone to arrive");
                // The sender may still report a reset connection here: the receiver closes as soon as it has the whole file.
                Assert.Equal(new FileInfo(source.Bin + "/DSPackage.zip").Length, new FileInfo(target.Bin + "/DSPackage.zip").Length);
                // The source's MySQL must report Running again before the test goes on.
                Node.WaitFor(() => (string)JObject.Parse(source.Get("get/status"))["status_db"] == "Running", 30, "the source's MySQL to run again");

                var newPath = target.Dir + "/ds";
                // custom with customPath unpacks into newPath instead of a default location; the
                // path goes in with escaped backslashes, as made by Body.
                target.Post("post/unpackClone", "{\"custom\":true,\"customPath\":\"" + Body(newPath) + "\"}");
                Node.WaitFor(() => (string)Operations(target)["cloneStatus"] == "Unpacked DualShield", 60, "the unpacking");
                // The backup folder, the binary log and its index are left out, while the
                // same-named .txt file and the InnoDB data file ibdata1 are kept.
                Assert.False(Directory.Exists(newPath + "/DatabaseBackups"));
                Assert.True(File.Exists(newPath + "/tomcat/conf/DatabaseBackups.txt"));
                Assert.False(File.Exists(newPath + "/mysql/data/clonesource.000001"));
                Assert.False(File.Exists(newPath + "/mysql/data/clonesource.index"));
                Assert.True(File.Exists(newPath + "/mysql/data/ibdata1"));
                // das.ini stores paths with doubled backslashes, as the check at 523 shows, so
                // oldPath and newPath are doubled once more: the JSON text \\\\tmp reads as \\tmp,
                // which matches the file's text. server.xml at 521 uses single backslashes, so
                // plain Body is enough there.
                target.Post("post/changeDSPath", "{\"file\":\"" + Body(newPath + "/mysql/das.ini") + "\",\"oldPath\":\"" + Body(source.Install).Replace("\\\\", "\\\\\\\\") +
                                                 "\",\"newPath\":\"" + Body(newPath).Replace("\\\\", "\\\\\\\\") + "\"}");
                target.Post("post/changeDSPath", "{\"file\":\"" + Body(newPath + "/tomcat/conf/server.xml") + "\",\"oldPath\":\"" + Body(source.Install) +
                                                 "\",\"newPath\":\"" + Body(newPath) + "\"}");
                Assert.Contains("datadir=" + Win(newPath).Replace("\\", "\\\\") + "\\\\mysql\\\\data", File.ReadAllText(newPath + "/mysql/das.ini"));

                // Deployed twice: the second run finds the hosts file's backup and MySQL running from the first.
                for (var run = 0; run < 2; run++)
                {
                    // jvmms and jvmmx become the heap settings checked at 538, and options holds
                    // extra JVM arguments, checked at 539.
                    target.Post("post/deployClone", "{\"jvmms\":512,\"jvmmx\":2048,\"custom\":true,\"customPath\":\"" + Body(newPath) + "\",\"ipAddress\":\"" + target.Address +
                                                    "\",\"options\":[\"-Xss512k\"]}");
                    // deploying turning false marks the end of each run; the log is checked only
                    // after both runs.
                    Node.WaitFor(() => !(bool)Operations(target)["deploying"], 90, "the deployment");
                }
                Assert.DoesNotContain("Deploy Clone Failed", target.Log);

                // The target's registry is kept as folders of values.xml files, and its key names
                // are lower-cased, as in the ServiceProcess stub.
                var services = target.Dir + "/registry/LocalMachine/system/currentcontrolset/services/";
                // values.xml escapes the quotes around the program path as &quot;, so the
                // ImagePath of each service is matched in that form.
                Assert.Contains(Win(newPath) + "\\tomcat\\bin\\tomcat8.exe&quot; //RS//DualShield", File.ReadAllText(services + "dualshield/values.xml"));
                Assert.Contains(Win(newPath) + "\\mysql\\das.ini&quot; MySQL(DUAL)", File.ReadAllText(services + "mysql(dual)/values.xml"));
                var java = File.ReadAllText(target.Dir + "/registry/LocalMachine/software/wow6432node/apache software foundation/procrun 2.0/dualshield/parameters/java/values.xml");
                Assert.Contains("name=\"JvmMx\"\ntype=\"int\">2048<", java);
                Assert.Contains("<string>-Xss512k</string>", java);
                Assert.True(File.Exists(target.Dir + "/registry/LocalMachine/software/microsoft/windows/currentversion/uninstall/dualshield/values.xml"));
                // The hosts entry pairs the target's address with the source's fqdn, separated by
                // five spaces.
                Assert.Contains(target.Address + "     " + fqdn, File.ReadAllText(target.Dir + "/windows/System32/drivers/etc/hosts"));
                // `|| true` keeps the shell from failing while the server is not up yet; "alive"
                // appears once it answers on the socket under newPath.
                Node.WaitFor(() => target.Shell("mariadb-admin --socket=" + newPath + "/mysql/mysql.sock ping 2>/dev/null || true").Contains("alive"), 30, "the cloned MySQL");
                // -N drops the column header, so the output is just the count, and 1 means the
                // users table came across with the dualshield schema.
                Assert.Equal("1", target.Shell("mariadb --socket=" + newPath + "/mysql/mysql.sock -u root -N -e 'SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = \"dualshield\" AND table_name = \"users\"'").Trim());
            }
        }
    }
}
