using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DSAssist.Tests
{
    /// <summary>The cluster jobs that MariaDB, standing in for MySQL, lets run through (README: named channels).</summary>
    public class ReplicationTests
    {
        [Fact]
        public void DestroyingTheClusterClearsItsSettingsSlavesAndBookkeeping()
        {
            using (var node = new Node("destroy", 5))
            {
                node.SetUp();
                File.AppendAllText(node.Install + "/mysql/das.ini", "server-id = 2\nauto-increment-increment = 2\nauto-increment-offset = 2\nlog-bin = node.log\n" +
                                                                    "replicate-do-db = dualshield\nreplicate-ignore-table = dualshield.log\n");
                node.Sql("INSERT INTO das_db_server (host) VALUES ('10.213.0.11'); INSERT INTO server_job (server_id) VALUES (1);" +
                         "CHANGE MASTER TO MASTER_HOST='10.213.0.11', MASTER_USER='dsrobot', MASTER_PASSWORD='changeit';");
                node.StartService();
                Node.WaitFor(() => (int)JObject.Parse(node.Get("get/status"))["serverCount"] == 2, 30, "the service to find the cluster");

                Assert.Equal("\"Cluster destruction started\"", node.Post("post/destroyCluster"));
                Node.WaitFor(() => (string)JObject.Parse(node.Get("get/operationStatus"))["clusterDestructionStatus"] == "Finished Cluster destruction operation",
                    60, "the cluster's destruction");

                var das = File.ReadAllText(node.Install + "/mysql/das.ini");
                foreach (var setting in new[] { "server-id", "auto-increment", "log-bin", "replicate-" })
                    Assert.DoesNotContain(setting, das);
                Assert.Contains("datadir=", das);
                Node.WaitFor(() => (string)JObject.Parse(node.Get("get/status"))["status"] == "Running", 30, "DualShield to run again");
                Assert.Equal("0 0", node.Sql("SELECT (SELECT COUNT(*) FROM das_db_server), (SELECT COUNT(*) FROM server_job);").Trim().Replace('\t', ' '));
                Assert.Equal("", node.Sql("SHOW SLAVE STATUS;").Trim());
            }
        }
    }
}
