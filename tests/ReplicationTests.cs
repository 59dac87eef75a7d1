/*
 * Exercises the service's cluster routes against real database servers in network namespaces.
 * ReplicationTests fakes an existing replication setup on a single node and checks that destroying
 * the cluster undoes it. ReplicationClusterFixture builds one two-node cluster, which xUnit shares
 * across the ReplicationClusterTests in that class. Those tests break and mend it in place, and
 * each ends by waiting for both channels to run and a row to cross, so the next test starts with a
 * working cluster.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DSAssist.Tests
{
    /// <summary>Destroying a cluster, on a node whose MySQL replicates from a master elsewhere.</summary>
    public class ReplicationTests
    {
        [Fact]
        public void DestroyingTheClusterClearsItsSettingsSlavesAndBookkeeping()
        {
            using (var node = new Node("destroy", 5))
            {
                node.SetUp();
                // Writes the replication settings that destroying the cluster must strip from
                // das.ini.
                File.AppendAllText(node.Install + "/mysql/das.ini", "server-id = 2\nauto-increment-increment = 2\nauto-increment-offset = 2\nlog-bin = node.log\n" +
                                                                    "replicate-do-db = dualshield\nreplicate-ignore-table = dualshield.log\n");
                // Adds a server row, a job for it and a master channel, so there are cluster
                // bookkeeping rows and a slave status to clear.
                node.Sql("INSERT INTO das_db_server (host) VALUES ('10.213.0.11'); INSERT INTO server_job (server_id) VALUES (1);" +
                         "CHANGE MASTER TO MASTER_HOST='10.213.0.11', MASTER_USER='dsrobot', MASTER_PASSWORD='changeit';");
                node.StartService();
                // The status must report two servers before the destruction starts.
                Node.WaitFor(() => (int)JObject.Parse(node.Get("get/status"))["serverCount"] == 2, 30, "the service to find the cluster");

                Assert.Equal("\"Cluster destruction started\"", node.Post("post/destroyCluster"));
                Node.WaitFor(() => (string)JObject.Parse(node.Get("get/operationStatus"))["clusterDestructionStatus"] == "Finished Cluster destruction operation",
                    60, "the cluster's destruction");

                var das = File.ReadAllText(node.Install + "/mysql/das.ini");
                // Matching by prefix covers both auto-increment lines and all replicate- lines.
                foreach (var setting in new[] { "server-id", "auto-increment", "log-bin", "replicate-" })
                    Assert.DoesNotContain(setting, das);
                // The rest of the file must survive the clean-up.
                Assert.Contains("datadir=", das);
                Node.WaitFor(() => (string)JObject.Parse(node.Get("get/status"))["status"] == "Running", 30, "DualShield to run again");
                // The mariadb client prints tab-separated batch output, so the two counts come
                // back as "0\t0".
                Assert.Equal("0 0", node.Sql("SELECT (SELECT COUNT(*) FROM das_db_server), (SELECT COUNT(*) FROM server_job);").Trim().Replace('\t', ' '));
                Assert.Equal("", node.Sql("SHOW SLAVE STATUS;").Trim());
            }
        }
    }

    /// <summary>
    /// Two nodes, each in a namespace of its own with its install and service, made a cluster through their routes as
    /// the console does it: DualShield stopped, each node checked and configured in turn, then each made a node
    /// of the other with all the results, and DualShield started again.
    /// </summary>
    public sealed class ReplicationClusterFixture : IDisposable
    {
        public readonly Node One = new Node("replication1", 6), Two = new Node("replication2", 7);
        public readonly List<JObject> Configured = new List<JObject>(), Joined = new List<JObject>();

        /// <summary>
        /// Builds the cluster in two passes, because joining needs the configure results of both
        /// nodes.
        /// </summary>
        public ReplicationClusterFixture()
        {
            // If any step throws, the nodes are disposed here and the exception is rethrown; an
            // object whose constructor failed never reaches the fixture's Dispose.
            try
            {
                foreach (var node in new[] { One, Two })
                {
                    node.SetUp();
                    node.StartService();
                    // Waits until the service has read the install's database user before calling
                    // routes that depend on it.
                    Node.WaitFor(() => (string)Status(node)["dbuser"] == "dualshield", 30, "the node to read its install");
                    node.Post("post/stopDs");
                    Assert.True((bool)JObject.Parse(node.Post("post/checkServerConfig"))["result"]);
                    // The server ID is the count configured so far plus one, so One gets 1 and Two
                    // gets 2. Both get the same cluster list in One, Two order.
                    Configured.Add(JObject.Parse(node.Post("post/modifyMySQLConfig", "{\"serverid\":" + (Configured.Count + 1) + ",\"cluster\":[\"" +
                        One.Address + "\",\"" + Two.Address + "\"],\"skipCommonErrors\":false,\"excludeLogTables\":true}")));
                }
                foreach (var node in new[] { One, Two })
                {
                    // Each node receives the configure results of both nodes as one JSON array,
                    // then its services are started again.
                    Joined.Add(JObject.Parse(node.Post("post/setupSelfAsNode", new JArray(Configured).ToString())));
                    node.Post("post/startDs");
                }
            }
            catch (Exception) { Dispose(); throw; }
        }

        public static JObject Status(Node node) => JObject.Parse(node.Get("get/status"));

        public static string Operation(Node node, string name) => (string)JObject.Parse(node.Get("get/operationStatus"))[name];

        /// <summary>Both nodes list both, show no error and run their channel.</summary>
        public void WaitForGoodChannels()
        {
            foreach (var node in new[] { One, Two })
                Node.WaitFor(() =>
                {
                    var status = Status(node);
                    var channel = Channel(node);
                    return (int)status["serverCount"] == 2 && (int)status["errorCount"] == 0 &&
                           channel.Contains("Slave_IO_Running: Yes") && channel.Contains("Slave_SQL_Running: Yes");
                }, 60, node.Address + "'s channel to run");
        }

        /// <summary>
        /// MariaDB's SHOW ALL SLAVES STATUS lists every channel, and -E prints one field per line,
        /// so the running flags appear as plain "Name: Yes" text.
        /// </summary>
        static string Channel(Node node) => node.Shell("mariadb --socket=" + node.Install + "/mysql/mysql.sock -u root -E -e 'SHOW ALL SLAVES STATUS'");

        public void Replicates(Node from, Node to, string name)
        {
            from.Sql("INSERT INTO users (name) VALUES ('" + name + "');");
            // Waits for exactly one matching row, so each call needs a name not used before on
            // these nodes.
            Node.WaitFor(() => to.Sql("SELECT COUNT(*) FROM users WHERE name = '" + name + "';").Trim() == "1", 30, "the row to reach " + to.Address);
        }

        public void Dispose()
        {
            One.Dispose();
            Two.Dispose();
        }
    }

    /// <summary>Setting up, repairing and rebuilding a cluster of two nodes.</summary>
    public class ReplicationClusterTests : IClassFixture<ReplicationClusterFixture>
    {
        readonly ReplicationClusterFixture cluster;

        public ReplicationClusterTests(ReplicationClusterFixture cluster) => this.cluster = cluster;

        [Fact]
        public void SetUpMakesEachNodeReplicateFromTheOther()
        {
            Assert.Equal(new[] { 1, 2 }, cluster.Configured.ConvertAll(r => (int)r["serverid"]));
            // Both namespaces share the host's name, so each configure log starts with it.
            Assert.All(cluster.Configured, r => Assert.StartsWith(Environment.MachineName, (string)r["log"]));
            Assert.All(cluster.Joined, r => Assert.True((bool)r["result"]));
            Assert.Contains("auto-increment-offset = 2", File.ReadAllText(cluster.Two.Install + "/mysql/das.ini"));
            // Only the grant is compared; the IDENTIFIED part with the password hash is cut off.
            Assert.Equal("GRANT REPLICATION SLAVE ON *.* TO `dsrobot`@`%`", cluster.One.Sql("SHOW GRANTS FOR 'dsrobot'@'%';").Split(new[] { " IDENTIFIED" }, StringSplitOptions.None)[0].Trim());
            cluster.WaitForGoodChannels();
            // Two's settings list both addresses in the order the fixture gave them.
            Assert.Equal(new[] { cluster.One.Address, cluster.Two.Address }, JArray.Parse(cluster.Two.Get("get/replicationSettings")).ToObject<string[]>());
            cluster.Replicates(cluster.One, cluster.Two, "set up on one");
            cluster.Replicates(cluster.Two, cluster.One, "set up on two");
        }

        [Fact]
        public void RepairRestartsABrokenChannelAfterABackup()
        {
            var one = cluster.One;
            // With binary logging off, One's row with ID 5000 stays on One.
            one.Sql("SET sql_log_bin = 0; INSERT INTO users (id, name) VALUES (5000, 'one');");
            // Two's row with the same ID replicates to One and collides with the key there, so
            // One's channel stops and its error count rises.
            cluster.Two.Sql("INSERT INTO users (id, name) VALUES (5000, 'two');");
            Node.WaitFor(() => (int)ReplicationClusterFixture.Status(one)["errorCount"] > 0, 30, "the broken channel to show");

            Assert.Equal("\"Repair started\"", one.Post("post/repairReplication", "{\"backupRequired\":true}"));
            Node.WaitFor(() => ReplicationClusterFixture.Operation(one, "repairStatus") == "Finished Repair Operation", 60, "the repair");
            // Because the route was asked for a backup, a dump file must appear in the install's
            // backup folder.
            Assert.NotEmpty(Directory.GetFiles(one.Install + "/DatabaseBackups", "DualShield_Backup_*.sql"));
            cluster.WaitForGoodChannels();
            cluster.Replicates(cluster.Two, one, "repaired");
        }

        [Fact]
        public void RebuildRestoresANodeFromAnotherAndRestartsBothChannels()
        {
            var two = cluster.Two;
            // With binary logging off, the table is dropped on Two only, and Two must get it back
            // from One's backup.
            two.Sql("SET sql_log_bin = 0; DROP TABLE das_db_server;");

            Assert.Equal("\"Rebuild started\"", two.Post("post/rebuildReplication", "{\"ServerIpForBackup\":\"" + cluster.One.Address + "\",\"ServerIpList\":[\"" +
                                                                                cluster.One.Address + "\",\"" + two.Address + "\"]}"));
            string rebuild = null;
            // Stops on either a finished or an error status, so a failed rebuild shows its message
            // in the assertion below instead of running into the timeout.
            Node.WaitFor(() => (rebuild = ReplicationClusterFixture.Operation(two, "rebuildStatus")).StartsWith("Finished") || rebuild.StartsWith("Error"), 120, "the rebuild");
            Assert.Equal("Finished replication rebuild operation", rebuild);
            Assert.Equal("das_db_server", two.Sql("SHOW TABLES LIKE 'das_db_server';").Trim());
            cluster.WaitForGoodChannels();
            cluster.Replicates(cluster.One, two, "rebuilt from one");
            cluster.Replicates(two, cluster.One, "rebuilt two");
        }
    }
}
