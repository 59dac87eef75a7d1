using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DSAssist.Tests
{
    /// <summary>
    /// Two nodes: A on this machine's own address runs the service; B, in a network namespace of its own,
    /// is the master that A's MySQL replicates from.
    /// </summary>
    public sealed class ClusterFixture : IDisposable
    {
        public const string DbPassword = "Ds-Stand-in-1";
        public readonly Node A = new Node("a"), B = new Node("b", 1);
        public string LocalIp;
        static int nextId = 1000;

        public ClusterFixture()
        {
            try { SetUp(); }
            catch (Exception) { Dispose(); throw; }
        }

        void SetUp()
        {
            A.SetUp();
            B.SetUp();
            B.Shell("printf 'server-id=2\\nlog-bin=mysql-bin\\n' >> " + B.Install + "/mysql/das.ini && kill " + MysqlPid(B) + " && while kill -0 " + MysqlPid(B) + " 2>/dev/null; do sleep 0.2; done");
            B.SetUp();
            A.Sql("CHANGE MASTER TO MASTER_HOST='" + B.Address + "', MASTER_USER='dualshield', MASTER_PASSWORD='" + DbPassword +
                  "', MASTER_LOG_FILE='mysql-bin.000001', MASTER_LOG_POS=4; START SLAVE;");
            Node.WaitFor(() => SlaveRunning(), 30, "A to replicate from B");
            StartService();
        }

        /// <summary>Starts A's service and answers its question for the address to use, as the console does.</summary>
        public void StartService()
        {
            A.StartService();
            Node.WaitFor(() => (bool)Status()["ipquery"] || (int)Status()["serverCount"] == 2, 60, "the service to find its address");
            if ((bool)Status()["ipquery"])
                A.Post("post/setIP", "{\"Address\":\"" + Status()["ipConflict"].Select(a => (string)a).First(a => !a.StartsWith("10.213.") && !a.StartsWith("10.214.")) + "\"}");
            Node.WaitFor(() => (int)Status()["serverCount"] == 2, 60, "the service to find both servers");
            LocalIp = (string)Status()["ip"];
        }

        string MysqlPid(Node node) => node.Shell("pgrep -f '[" + node.Install[0] + "]" + node.Install.Substring(1) + "/mysql/bin/mariadb/mysqld'").Trim();

        public JObject Status() => JObject.Parse(A.Get("get/status"));

        public bool SlaveRunning() =>
            A.Shell("mariadb --socket=" + A.Install + "/mysql/mysql.sock -u root -E -e 'SHOW SLAVE STATUS'").Contains("Slave_SQL_Running: Yes");

        /// <summary>Writes a row on A outside replication, then the same key on B: A's replication stops on it.</summary>
        public void BreakReplication()
        {
            var id = nextId++;
            // A skip counter left over from an earlier skip would swallow the conflicting row.
            A.Sql("STOP SLAVE; SET GLOBAL sql_slave_skip_counter = 0; START SLAVE;");
            A.Sql("SET sql_log_bin=0; INSERT INTO users (id, name) VALUES (" + id + ", 'a');");
            B.Sql("INSERT INTO users (id, name) VALUES (" + id + ", 'b');");
            Node.WaitFor(() => !SlaveRunning(), 30, "replication to break");
        }

        public void Repair()
        {
            A.Post("post/skipError", "{\"Address\":\"" + LocalIp + "\"}");
            Node.WaitFor(() => SlaveRunning(), 30, "replication to run again");
        }

        public void Dispose()
        {
            A.Dispose();
            B.Dispose();
        }
    }
}
