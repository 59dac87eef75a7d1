/*
 * Sets up, repairs, rebuilds and dissolves MySQL multi-source replication between cluster nodes.
 * It does this by editing the local das.ini options, restarting the local MySQL service and
 * issuing replication statements both locally and on peers. A node joins through
 * modifyMySQLConfig, whose returned server id, binlog file and position are gathered and passed to
 * setupSelfAsNode on each node to open one channel per peer; destroyCluster reverses this.
 * RepairReplication re-points failed channels at their masters' current positions.
 * RebuildReplication restores the local database from a peer's dump received through DataStore's
 * file listener, then re-links channels both ways. Progress and caught failures are reported
 * through DataStore status strings and the log.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using DSAssist.Models;

namespace DSAssist
{

    /// <summary>
    /// Static, so every operation shares LocalMonitor's credentials, paths and service handles.
    /// Each operation overwrites a DataStore status field step by step, so a reader of that field
    /// sees the latest stage reached.
    /// </summary>
    public static class Replication
    {
        public static int numberOfServers;
        public static string[] serverIPList;
        public static int servercount;
        /// <summary>
        /// Returns this node to standalone in a fixed order. First it stops the application service
        /// and clears cluster rows and replication state while MySQL is still up. Then it strips
        /// the replication options from das.ini while MySQL is stopped, because the option file is
        /// read only at server start. Finally it restarts MySQL and the application. The first
        /// exception ends the sequence at that step and is reported only through
        /// clusterDestructionStatus.
        /// </summary>
        public static void destroyCluster()
        {
            try
            {
                // The status field is set before each log write, so it holds the stage currently
                // in progress.
                DataStore.clusterDestructionStatus = "Starting Cluster Destruction";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);

                // The same das.ini under the install path is rewritten by modifyMySQLConfig; the
                // path is built with backslashes for a Windows layout.
                string das = LocalMonitor.path_DualShield + "\\mysql\\das.ini";
                
                DataStore.clusterDestructionStatus = "Stopping DualShield";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
                // The application is stopped before the cluster tables are emptied, so it is not
                // using them while rows are deleted.
                LocalMonitor.stopDs();

                DataStore.clusterDestructionStatus = "Removing database entries";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
                
                // Connects to the local server's mysql schema. Single quotes in the credentials
                // are doubled so they stay inside the quoted connection-string values; every
                // method below builds the same string.
                MySqlConnection c1 = new MySqlConnection("server=127.0.0.1;database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';");
                c1.Open();
                // Replication is stopped in the same batch before the deletes, so changes arriving
                // from peers are not applied to the tables being cleared.
                MySqlCommand cmd1 = new MySqlCommand("stop slave; DELETE FROM dualshield.das_db_server;", c1);
                // Each statement runs through ExecuteReader and its reader is closed at once,
                // because a MySqlConnection allows only one open reader at a time.
                cmd1.ExecuteReader().Close();
                cmd1 = new MySqlCommand("DELETE FROM dualshield.jvmobservation;", c1);
                cmd1.ExecuteReader().Close();
                cmd1 = new MySqlCommand("DELETE FROM dualshield.server_job;", c1);
                cmd1.ExecuteReader().Close();
                cmd1 = new MySqlCommand("DELETE FROM dualshield.system_job;", c1);
                cmd1.ExecuteReader().Close();
                cmd1 = new MySqlCommand("DELETE FROM dualshield.database_server;", c1);
                cmd1.ExecuteReader().Close();
                cmd1 = new MySqlCommand("DELETE FROM dualshield.authentication_server;", c1);
                cmd1.ExecuteReader().Close();
                // RESET SLAVE ALL discards every channel's connection settings and relay logs, so
                // no channel reconnects to former peers after the restart below.
                cmd1 = new MySqlCommand("RESET SLAVE ALL;", c1);
                cmd1.ExecuteReader().Close();
                c1.Close();

                // Refresh is needed before reading Status because ServiceController caches the
                // status from its last refresh.
                LocalMonitor.service_MySQL.Refresh();
                if (LocalMonitor.service_MySQL.Status != ServiceControllerStatus.Stopped)
                {
                    LocalMonitor.service_MySQL.Stop();
                    DataStore.clusterDestructionStatus = "Modify Local MySQL Config - Stopping Local MySQL Process";
                    DataStore.WriteLog(DataStore.clusterDestructionStatus);
                    // Polls every 100 ms, comparing the enum name, and exits only once the service
                    // reports Stopped, so the option file is not rewritten under a running server.
                    while (LocalMonitor.service_MySQL.Status.ToString().Equals("Stopped") == false)
                    {
                        System.Threading.Thread.Sleep(100);
                        LocalMonitor.service_MySQL.Refresh();
                    }
                }
                else
                {
                    DataStore.clusterDestructionStatus = "MySQL instance already stopped";
                    DataStore.WriteLog(DataStore.clusterDestructionStatus);
                }

                DataStore.clusterDestructionStatus = "Removing replication settings from Das ini file";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
                
                // The whole file is read into memory first, because it is deleted and rewritten
                // below.
                string[] dasconfig = File.ReadAllLines(das);
                List<string> keptLines = new List<string>();
                // These are the keys modifyMySQLConfig appends, so removing them undoes that
                // method's edits and leaves every other option line in place.
                string[] exclude = new string[]
                {
                    "server-id",
                    "replicate-same-server-id",
                    "auto-increment-increment",
                    "auto-increment-offset",
                    "replicate-do-db",
                    "log-bin",
                    "binlog-do-db",
                    "relay-log-info-repository",
                    "master-info-repository",
                    "slave-skip-errors",
                    "replicate-ignore-table"
                };

                foreach (string s in dasconfig)
                {
                    bool excluded = false;

                    foreach (string e in exclude)
                    {
                        // This is a case-sensitive substring test, so a line is dropped if a key
                        // appears anywhere in it. For example, the "server-id" key also matches
                        // "replicate-same-server-id" lines and commented lines that mention a key.
                        if(s.Contains(e))
                        {
                            excluded = true;
                            break;
                        }
                    }

                    if(!excluded)
                    {
                        keptLines.Add(s);
                    }
                }
                
                // The old file is deleted and replaced by the kept lines. WriteAllLines ends each
                // line with the platform newline, whatever endings the original used.
                if(File.Exists(das))
                {
                    File.Delete(das);
                }
                
                DataStore.clusterDestructionStatus = "Saving modified das ini file";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
                
                File.WriteAllLines(das, keptLines);
                
                // Starting MySQL again makes it read the stripped file. The wait for Running comes
                // before the application is started, so the application starts against a running
                // database.
                LocalMonitor.service_MySQL.Start();
                DataStore.clusterDestructionStatus = "Modify Local MySQL Config - Starting Local MySQL Process";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
                while (LocalMonitor.service_MySQL.Status.ToString().Equals("Running") == false)
                {
                    System.Threading.Thread.Sleep(100);
                    LocalMonitor.service_MySQL.Refresh();
                }
                
                DataStore.clusterDestructionStatus = "Starting DualShield Service";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
                LocalMonitor.startDs();
                // Local bookkeeping is reset to a lone node: a new empty ten-slot servers array, a
                // server count of 1 and cleared errors.
                LocalMonitor.servers = new MySQLServer[10];
                LocalMonitor.local.serverCount = 1;
                LocalMonitor.local.resetErrors();
                
                DataStore.clusterDestructionStatus = "Finished Cluster destruction operation";
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
            }
            catch (Exception e)
            {
                // A failure leaves services and the ini file in whatever state the failing step
                // reached; the message is the only report.
                DataStore.clusterDestructionStatus = "An error has occured whilst trying to destroy cluster. " + e.Message;
                DataStore.WriteLog(DataStore.clusterDestructionStatus);
            }
        }
        /// <summary>
        /// Returns the array held by LocalMonitor.local itself rather than a copy, so element
        /// changes made by a caller show up there.
        /// </summary>
        public static String[] checkReplicationSettings()
        {
            return LocalMonitor.local.serverIPList;
        }
        /// <summary>
        /// Prepares this node as a replication master. It rewrites das.ini for the given server id
        /// and cluster size, recreates the replication account and clears old channels. It then
        /// restarts MySQL so the file takes effect and returns the binlog file and position the
        /// restarted server writes to. setupSelfAsNode on the other nodes uses these values so
        /// their channels start where this node's log begins. On failure, result is false with
        /// error set; serverid is set only on success.
        /// </summary>
        public static ReplicationConfigResult modifyMySQLConfig(int serverid, String[] cluster, bool skipCommonErrors, bool excludeLogTables)
        {
            ReplicationConfigResult result = new ReplicationConfigResult();
            try
            {
                string das = LocalMonitor.path_DualShield+"\\mysql\\das.ini";
                
                // Keeps every line containing none of the replication keys, compared in lower
                // case, so running this again replaces the options instead of stacking duplicates.
                StreamReader f = new StreamReader(das);
                String temp = "";
                String line = f.ReadLine();
                while (line != null)
                {
                    if (!line.ToLower().Contains("server-id") &&
                        !line.ToLower().Contains("replicate-same-server-id") &&
                        !line.ToLower().Contains("auto-increment-increment") &&
                        !line.ToLower().Contains("auto-increment-offset") &&
                        !line.ToLower().Contains("replicate-do-db") &&
                        !line.ToLower().Contains("log-bin") &&
                        !line.ToLower().Contains("binlog-do-db") &&
                        !line.ToLower().Contains("relay-log-info-repository") &&
                        !line.ToLower().Contains("master-info-repository") &&
                        !line.ToLower().Contains("slave-skip-errors") &&
                        !line.ToLower().Contains("replicate-ignore-table"))
                    {
                        // ReadLine has already removed the line ending, so each kept line gets
                        // exactly one '\n' and becomes one element again at the Split below.
                        temp += line + "\n";
                    }
                    line = f.ReadLine();
                }
                f.Close();
                // The server id must differ on every node, because replicas ignore events carrying
                // their own id unless told otherwise.
                temp += "server-id = " + serverid + "\n";

                // With replicate-same-server-id at 0, events that return to this node carrying its
                // own server id are not applied again.
                temp += "replicate-same-server-id = 0\n";
                // Auto-increment values are interleaved across nodes. With 3 servers and serverid
                // 2, increment 3 and offset 2 give ids 2, 5, 8, while offsets 1 and 3 give 1, 4, 7
                // and 3, 6, 9, so inserts on different nodes do not collide.
                temp += "auto-increment-increment = " + cluster.Length + "\n";
                temp += "auto-increment-offset = " + serverid + "\n";
                temp += "replicate-do-db = " + LocalMonitor.db_Name + "\n";
                // The binary log is named after the host, so log file names differ per node. This
                // log's file and position are what the end of this method reads back.
                temp += "log-bin = " + System.Net.Dns.GetHostName() + ".log\n";
                temp += "binlog-do-db = " + LocalMonitor.db_Name + "\n";
                // Table-based relay-log and master info repositories are required by MySQL for
                // multiple replication channels, which setupSelfAsNode creates, one per peer.
                temp += "relay-log-info-repository = TABLE\n";
                // No trailing newline is written here: each optional block below supplies its own
                // leading '\n', so the final Split yields no empty last element.
                temp += "master-info-repository = TABLE";
                // slave-skip-errors lets the replication SQL thread continue past the listed error
                // codes instead of stopping the channel.
                if( skipCommonErrors )
                {
                    temp += "\nslave-skip-errors = 1032, 1062";
                    if( excludeLogTables ) { temp += "\n"; }
                }
                // The newline handling covers all four flag combinations. When both flags are set,
                // the separator comes from the skip block; when only excludeLogTables is set, it
                // is added here. Either way each ignore rule lands on its own line.
                if( excludeLogTables )
                {
                    if(!skipCommonErrors ) { temp += "\n"; }
                    // Changes made to these three tables on a peer are not applied on this node.
                    temp += "replicate-ignore-table = dualshield.log_field\n";
                    temp += "replicate-ignore-table = dualshield.log\n";
                    temp += "replicate-ignore-table = dualshield.history";
                }

                String[] temparr = temp.Split('\n');
                
                // The new settings take effect only at the MySQL restart further down.
                File.WriteAllLines(das, temparr);
                // For versions above 599 the whole location file is overwritten with
                // database.location set to this node's server id; lower versions are left
                // untouched.
                if( LocalMonitor.dualshield_Version > 599) { File.WriteAllText(LocalMonitor.path_DualShield + "\\config\\location.properties", $"database.location={serverid}");}
                String conStr = "server=127.0.0.1;database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';";
                // Connection c is opened now but first used after the account setup. It is closed
                // and reopened across the restarts below.
                MySqlConnection c = new MySqlConnection(conStr);
                c.Open();
                MySqlDataReader dataReader;

                
                MySqlConnection c1 = new MySqlConnection(conStr);
                c1.Open();
                // The replication account is deleted and recreated with only the REPLICATION SLAVE
                // privilege, reachable from any host. Peers' channels log in with it in
                // setupSelfAsNode and RebuildReplication. FLUSH PRIVILEGES is needed after the
                // direct delete from the user table.
                MySqlCommand cmd1 = new MySqlCommand("DELETE FROM user WHERE user='dsrobot';FLUSH PRIVILEGES;", c1);
                cmd1.ExecuteReader().Close();
                
                cmd1 = new MySqlCommand("GRANT REPLICATION SLAVE ON *.* TO 'dsrobot'@'%' IDENTIFIED BY 'changeit';FLUSH PRIVILEGES;", c1);
                cmd1.ExecuteReader().Close();
                c1.Close();

                // Records whether old channels were stopped and reset before the restart. If not,
                // the same statements are retried once MySQL is back up, followed by another
                // restart.
                bool stopResetSuccess = true;
                try
                {
                    // Stopping and resetting all channels keeps this node from resuming
                    // replication from a former layout when it comes back up.
                    MySqlCommand cmd = new MySqlCommand("stop slave;", c);
                    dataReader = cmd.ExecuteReader();
                    dataReader.Close();

                    cmd = new MySqlCommand("reset slave all;", c);
                    dataReader = cmd.ExecuteReader();
                    dataReader.Close();
                    c.Close();
                }
                catch(Exception e)
                {
                    c.Close();
                    stopResetSuccess = false;
                    DataStore.WriteLog("Error Stopping & Resetting Slave: "+e.Message+" :: "+e.InnerException+" :: "+e.StackTrace);
                }

                // This restart applies the rewritten das.ini. Both waits poll every 100 ms and end
                // only when the awaited status is reported.
                LocalMonitor.service_MySQL.Stop();
                DataStore.WriteLog("Modify Local MySQL Config - Stopping Local MySQL Process");
                while (LocalMonitor.service_MySQL.Status.ToString().Equals("Stopped") == false)
                {
                    Thread.Sleep(100);
                    LocalMonitor.service_MySQL.Refresh();
                }
                
                LocalMonitor.service_MySQL.Start();
                DataStore.WriteLog("Modify Local MySQL Config - Starting Local MySQL Process");

                while (LocalMonitor.service_MySQL.Status.ToString().Equals("Running") == false )
                {
                    Thread.Sleep(100);
                    LocalMonitor.service_MySQL.Refresh();
                }
                // This is the second attempt, made against the restarted server. A failure here is
                // only logged, and MySQL is restarted again either way.
                if(!stopResetSuccess)
                {
                    try
                    {
                        c.Open();
                        MySqlCommand cmd = new MySqlCommand("stop slave;", c);
                        dataReader = cmd.ExecuteReader();
                        dataReader.Close();

                        cmd = new MySqlCommand("reset slave all;", c);
                        dataReader = cmd.ExecuteReader();
                        dataReader.Close();
                        c.Close();
                    }
                    catch (Exception e)
                    {
                        c.Close();
                        DataStore.WriteLog("Error Resetting Past Replication Data: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                    }
                    LocalMonitor.service_MySQL.Stop();
                    DataStore.WriteLog("Resetting Past Replication Data - Stopping Local MySQL Process");
                    while (LocalMonitor.service_MySQL.Status.ToString().Equals("Stopped") == false)
                    {
                        Thread.Sleep(100);
                        LocalMonitor.service_MySQL.Refresh();
                    }
                
                    LocalMonitor.service_MySQL.Start();
                    DataStore.WriteLog("Resetting Past Replication Data - Modify Local MySQL Config - Starting Local MySQL Process");

                    while (LocalMonitor.service_MySQL.Status.ToString().Equals("Running") == false )
                    {
                        Thread.Sleep(100);
                        LocalMonitor.service_MySQL.Refresh();
                    }
                }

                // Channels are reset once more after the restarts. SHOW MASTER STATUS then reads
                // the binlog file and position the restarted server writes with log-bin enabled;
                // peers will replicate from that point.
                c.Open();
                MySqlCommand cmd2 = new MySqlCommand("reset slave all;", c);
                dataReader = cmd2.ExecuteReader();
                dataReader.Close();

                cmd2 = new MySqlCommand("show master status;", c);
                dataReader = cmd2.ExecuteReader();
                // SHOW MASTER STATUS yields at most one row. If it yields none, log and logpos
                // stay unset and a later long.Parse on logpos throws.
                while (dataReader.Read())
                {
                    int counter = 0;
                    String[] values = new String[dataReader.FieldCount];
                    String[] columns = new String[dataReader.FieldCount];
                        
                    DataTable schemaTable = dataReader.GetSchemaTable();
                    for (; counter < dataReader.FieldCount; counter++)
                    {
                        values[counter] = dataReader[counter] + "";
                        // Select() returns every schema row, one per result column in order, so
                        // row counter names column counter. File is stored as log, and reaching
                        // Position ends the scan of that row.
                        columns[counter] = (string)schemaTable.Select()[counter]["ColumnName"];
                        if (columns[counter].Equals("File"))
                        {
                            result.log = values[counter];
                        }
                        else if (columns[counter].Equals("Position"))
                        {
                            result.logpos = values[counter];
                            break;
                        }
                    }
                }
                dataReader.Close();
                c.Close();
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error Modifying MySQL Config: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                result.result = false;
                result.error = e.Message;
                return result;
            }
            // Success fields are set only after the whole try completes; ip is not filled by this
            // method.
            result.result = true;
            result.serverid = serverid;
            return result;
        }
        /// <summary>
        /// Makes this node replicate from every other node. From each node's
        /// ReplicationConfigResult, it creates one channel starting at that peer's recorded binlog
        /// file and position. It then starts all channels and rescans the cluster. Returns true
        /// with the local ip, or false with the error message and the local ip.
        /// </summary>
        public static ReplicationConfigResult setupSelfAsNode(ReplicationConfigResult[] cluster)
        {
            ReplicationConfigResult result = new ReplicationConfigResult();

            // The peer array has one slot fewer than cluster, sized for exactly one entry whose ip
            // string equals the local ip. For example, three entries with one local entry fill
            // slots 0 and 1.
            ReplicationConfigResult[] replicationNodes = new ReplicationConfigResult[cluster.Length-1];
            int i = 0;
            foreach(ReplicationConfigResult replicationConfigResult in cluster)
            {
                if(!replicationConfigResult.ip.Equals(LocalMonitor.local.ip))
                {
                    replicationNodes[i] = replicationConfigResult;
                    i++;
                }
            }

            MySqlConnection c = null;
            try
            {
                String conStr = "server=127.0.0.1;database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';";
                c = new MySqlConnection(conStr);
                c.Open();
                MySqlDataReader dataReader;
                foreach(ReplicationConfigResult replicationNode in replicationNodes)
                {
                    // Each peer gets its own channel named "Server-" plus its server id, with the
                    // peer's ip as host and the account created by modifyMySQLConfig. The position
                    // is parsed to long, so an empty or non-numeric logpos throws and fails the
                    // whole setup.
                    MySqlCommand cmd = new MySqlCommand("CHANGE MASTER TO MASTER_HOST=@masterHost, MASTER_USER='dsrobot', MASTER_PASSWORD='changeit', MASTER_LOG_FILE=@masterLogFile, MASTER_LOG_POS=@masterLogPos FOR CHANNEL @channelName;", c);
                    cmd.Parameters.AddWithValue("@masterHost", replicationNode.ip);
                    cmd.Parameters.AddWithValue("@masterLogFile", replicationNode.log);
                    cmd.Parameters.AddWithValue("@masterLogPos", long.Parse(replicationNode.logpos));
                    cmd.Parameters.AddWithValue("@channelName", "Server-" + replicationNode.serverid);
                    dataReader = cmd.ExecuteReader();
                    dataReader.Close();
                }
                // START SLAVE without a channel clause starts every configured channel at once.
                MySqlCommand cmd1 = new MySqlCommand("start slave;", c);
                dataReader = cmd1.ExecuteReader();
                dataReader.Close();
                c.Close();

                // isRunning is cleared and the thread waits 500 ms before FindAllReplicationNodes
                // rescans the cluster and local errors are reset.
                LocalMonitor.isRunning = false;
                System.Threading.Thread.Sleep(500);

                LocalMonitor.FindAllReplicationNodes();
                LocalMonitor.local.resetErrors();
            }
            catch (Exception e)
            {
                // c is still null if the failure came before it was created, hence the
                // null-conditional close.
                c?.Close();
                result.error = e.Message;
                result.result = false;
                result.ip = LocalMonitor.local.ip;
                DataStore.WriteLog("Error Setting up self as Replication Node: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return result;
            }
            result.result=true;
            result.ip = LocalMonitor.local.ip;
            return result;
        }
        /// <summary>
        /// Produces a dump for a peer's rebuild. It dumps the local database with mysqldump while a
        /// global read lock is held on a separate session, then releases the lock. It then sends
        /// the file to serverIpRequiringRebuild through DataStore.sendFile. Failures are logged
        /// only; nothing is returned to the caller.
        /// </summary>
        public static void CreateDatabaseBackupForRebuild(string serverIpRequiringRebuild)
        {
            MySqlConnection cpriv = null;
            try
            {
                DataStore.WriteLog("Starting backup process for replication repair");
                // Lock tables
                string conStr = "server=127.0.0.1;database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';";
                // The read lock belongs to this session and lasts until UNLOCK TABLES or the
                // session ends, so cpriv stays open for the whole dump.
                cpriv = new MySqlConnection(conStr);
                cpriv.Open();
                MySqlCommand cmdPriv = new MySqlCommand("FLUSH TABLES WITH READ LOCK;", cpriv);
                cmdPriv.ExecuteReader().Close();
                // Start Mysqldump process
                DataStore.WriteLog("Starting dump");
                ProcessStartInfo info = new ProcessStartInfo();
                info.CreateNoWindow = false;
                info.UseShellExecute = false;
                // mysqldump is the copy under the install directory's mysql\bin folder.
                info.FileName = LocalMonitor.currentInstallDir + "\\mysql\\bin\\mysqldump.exe";
                info.WindowStyle = ProcessWindowStyle.Hidden;

                var directoryPath = LocalMonitor.currentInstallDir + "\\DatabaseBackups\\";

                // Ensure the directory exists
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // The name carries the local ip and a yyyyMMddHHmmss timestamp, so dumps from one
                // node made in different seconds get distinct files.
                var filename = "DualShield_" + LocalMonitor.local.ip + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".sql";

                // the single transaction prevents locking tables while backing up
                // master data = 1 adds the log file and log position to the dump so it does not have to be queried in this app explicityly (no locking)
                // if you start the mysqldump with the --master-data=1 parameter, it will flush all the tables and acquire the read lock. 
                // When all tables are locked, it will read master log position and file name for you and then it will release the lock and continue the dump.
                // it means that the table flush is done only for a very short time.
                info.Arguments = $"-u\"{LocalMonitor.db_Username}\" -p\"{LocalMonitor.db_Password.Replace("\"", "\\\"")}\" --single-transaction --master-data=1 --opt DualShield --result-file=\"{directoryPath}{filename}\"";

                // redirect the output if we want to parse it in this app, otherwise let it be echoed
                info.RedirectStandardOutput = true;

                // WaitForExit blocks until the dump ends. Success is then judged by the result
                // file existing, not by the exit code.
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                }

                if(!File.Exists($"{directoryPath}{filename}"))
                {
                    throw new ApplicationException("Backup file not created by mysqldump. Aborting replication repair!");
                }

                DataStore.WriteLog("Dump complete");

                // Unlock tables
                MySqlCommand cmdPrivRelease = new MySqlCommand("UNLOCK TABLES;", cpriv);
                cmdPrivRelease.ExecuteReader().Close();
                cpriv.Close();

                DataStore.WriteLog("Sending file");

                // A false return is turned into an exception so it reaches the shared catch and is
                // logged like other failures.
                if(!DataStore.sendFile(serverIpRequiringRebuild, directoryPath, filename))
                {
                    throw new ApplicationException("Failed to send backup to server requiring repair!");
                }
                DataStore.WriteLog("Finished sending file for replication rebuild");
            }
            catch (Exception e)
            {
                // Tables left locked by an error are unlocked on the session that locked them.
                if (cpriv?.State == ConnectionState.Open)
                {
                    new MySqlCommand("UNLOCK TABLES;", cpriv).ExecuteReader().Close();
                    cpriv.Close();
                }
                DataStore.WriteLog("Error occured whilst creating backup for replication rebuild: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Asks a peer's agent on port 8097 to stop its application service. Any status other than
        /// 200 throws, and network errors from SendAsync propagate unchanged.
        /// </summary>
        private static async Task StopRemoteDsService(string remoteServerIp)
        {
            var uri = $"http://{remoteServerIp}:8097/api/post/stopDs";
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException($"Unable to stop DS Service on {remoteServerIp}");
                }
            }
        }

        /// <summary>
        /// Same pattern as StopRemoteDsService, against the startDs endpoint, with the same
        /// 200-only check.
        /// </summary>
        private static async Task StartRemoteDsService(string remoteServerIp)
        {
            var uri = $"http://{remoteServerIp}:8097/api/post/startDs";
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
                var responseMessage = await client.SendAsync(requestMessage);
                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException($"Unable to start DS Service on {remoteServerIp}");
                }
            }
        }

        /// <summary>
        /// Posts the origin ip, serialised as an IpAddress object, to the remote's
        /// backupDbForRebuild endpoint. In RebuildReplication the local file listener is already
        /// running before this request is sent.
        /// </summary>
        private static async Task RequestServerBackupFile(
            string originIp,
            string remoteServerIp)
        {
            var uri = $"http://{remoteServerIp}:8097/api/post/backupDbForRebuild";
            using (HttpClient client = new HttpClient())
            {
                string data = JsonConvert.SerializeObject(new IpAddress { Address = originIp });
                HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
                // StringContent without a media type sends the JSON body as text/plain in UTF-8.
                requestMessage.Content = new StringContent(data);
                var responseMessage = await client.SendAsync(requestMessage);
                if (responseMessage.StatusCode != HttpStatusCode.OK)
                {
                    throw new ApplicationException($"Unable start listener on: {remoteServerIp}");
                }
            }
        }

        /// <summary>
        /// Rebuilds this node's database from a healthy peer. It stops the application and
        /// replication everywhere, takes a local safety dump, and records each peer's binlog
        /// position and server id. It then drops and recreates the local database, receives and
        /// restores the peer's dump, and recreates local channels from the recorded positions.
        /// Finally it re-points each peer's channel for this node at the new local position. The
        /// first exception aborts the remaining steps, and only rebuildStatus reports it.
        /// </summary>
        public static void RebuildReplication(ServerRebuildRequest serverRebuildRequest)
        {
            try
            {
                DataStore.rebuildStatus = "Starting Rebuild Operation";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // conString targets the local server; fresh connections are built from it after
                // the restore.
                var conString = "server=127.0.0.1;database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';";
                MySqlConnection mySqlConnection = new MySqlConnection(conString);

                // Ensure DualShield Service Stopped
                LocalMonitor.service_DualShield.Refresh();
                DataStore.rebuildStatus = "Stopping target server DualShield service";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // toggleDs is called only when the service is not Stopped, so here it stops the
                // service; the reversed test near the end starts it.
                if (LocalMonitor.service_DualShield.Status.ToString() != "Stopped")
                {
                    LocalMonitor.toggleDs();
                }

                // Stop Slave Replication All Channels And Inform Others
                DataStore.rebuildStatus = "Stopping target server slaves";
                DataStore.WriteLog(DataStore.rebuildStatus);
                mySqlConnection.Open();
                var command = new MySqlCommand("STOP SLAVE;", mySqlConnection);
                MySqlDataReader reader = command.ExecuteReader();
                reader.Close();
                mySqlConnection.Close();

                DataStore.rebuildStatus = "Stopping DualShield services and slaves on other servers";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // Peers are every non-null ip in the request other than the local one. Where is
                // deferred, so each of the four loops that use this sequence re-evaluates the
                // filter against the list as it is at that moment.
                var serverIpListWithoutLocalHost = serverRebuildRequest.ServerIpList.Where(x => x != null && x != LocalMonitor.local.ip);
                foreach (var ip in serverIpListWithoutLocalHost)
                {

                    // GetAwaiter().GetResult() blocks until the request finishes and rethrows its
                    // exception unwrapped. The peer's replication is then stopped over a direct
                    // MySQL connection that uses the local credentials.
                    StopRemoteDsService(ip).GetAwaiter().GetResult();
                    var mySqlConnectionForSlaveCheck = new MySqlConnection("server=" + ip + ";database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';");
                    var commandForSlaveCheck = new MySqlCommand("STOP SLAVE;", mySqlConnectionForSlaveCheck);
                    mySqlConnectionForSlaveCheck.Open();
                    commandForSlaveCheck.ExecuteReader().Close();
                    mySqlConnectionForSlaveCheck.Close();
                }

                // Create backup of database which for whatever reason failed to replicate
                DataStore.rebuildStatus = "Creating backup of target server database";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // This dump of the target's own data is a safety copy kept under DatabaseBackups;
                // the rebuild itself never reads it.
                ProcessStartInfo info = new ProcessStartInfo();
                info.CreateNoWindow = false;
                info.UseShellExecute = false;
                info.FileName = LocalMonitor.currentInstallDir + "\\mysql\\bin\\mysqldump.exe";
                info.WindowStyle = ProcessWindowStyle.Hidden;
                var directoryForBackup = LocalMonitor.currentInstallDir + "\\DatabaseBackups\\";
                if (!Directory.Exists(directoryForBackup))
                {
                    Directory.CreateDirectory(directoryForBackup);
                }
                string backupFileName = "DualShield_Backup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".sql";
                info.Arguments = $"-u\"{LocalMonitor.db_Username}\" -p\"{LocalMonitor.db_Password.Replace("\"", "\\\"")}\" --single-transaction --master-data=1 --opt DualShield --result-file=\"{directoryForBackup}{backupFileName}\"";
                info.RedirectStandardOutput = true;
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit();
                }
                if (!File.Exists($"{directoryForBackup}{backupFileName}"))
                {
                    throw new ApplicationException("Backup file not created by mysqldump. Aborting replication repair!");
                }

                // Gather Channel Information From Servers
                DataStore.rebuildStatus = "Creating list of slaves to be recreated on target server";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // One channel description is built per peer, each using the replication account
                // recreated by modifyMySQLConfig.
                var slaveChannels = new List<MySqlSlaveChannel>();
                foreach (var ip in serverIpListWithoutLocalHost)
                {
                    slaveChannels.Add(new MySqlSlaveChannel
                    {
                        MasterHost = ip,
                        MasterUser = "dsrobot",
                        MasterPassword = "changeit"
                    });
                }
                foreach (var slave in slaveChannels)
                {
                    var connectionForOtherServers = new MySqlConnection("server=" + slave.MasterHost + ";database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';");
                    connectionForOtherServers.Open();
                    // The peer's current binlog file and position become the start point of the
                    // target's new channel from that peer. Only changes the peer logs after this
                    // moment are replicated to the target.
                    var commandForOtherServers = new MySqlCommand("SHOW MASTER STATUS;", connectionForOtherServers);
                    var resultForOtherServers = commandForOtherServers.ExecuteReader();
                    while (resultForOtherServers.Read())
                    {
                        DataTable schemaTable = resultForOtherServers.GetSchemaTable();
                        for (int i = 0; i < resultForOtherServers.FieldCount; i++)
                        {
                            var result = resultForOtherServers[i].ToString();
                            var column = (string)schemaTable.Select()[i]["ColumnName"];
                            if (column.Equals("File"))
                            {
                                slave.MasterLogFile = result;
                            }
                            if (column.Equals("Position"))
                            {
                                slave.MasterLogPos = result;
                            }
                        }
                    }

                    resultForOtherServers.Close();

                    // The channel name comes from the peer's server_id, e.g. server_id 3 gives
                    // "server-3". The loop keeps the last row's value.
                    commandForOtherServers = new MySqlCommand("SELECT @@server_id;", connectionForOtherServers);
                    resultForOtherServers = commandForOtherServers.ExecuteReader();
                    while (resultForOtherServers.Read())
                    {
                        slave.ChannelName = "server-" + resultForOtherServers[0].ToString();
                    }

                    resultForOtherServers.Close();
                    connectionForOtherServers.Close();
                }

                DataStore.rebuildStatus = "Resetting master and slave on target server. Dropping database and creating new database";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // Attempt Reset Master
                mySqlConnection.Open();
                // Clears this node's binlogs and every channel, then drops the database and
                // recreates it empty with utf8. The node holds no data from here until the restore
                // succeeds.
                command = new MySqlCommand("RESET MASTER; RESET SLAVE ALL;DROP DATABASE DualShield; CREATE DATABASE DualShield CHARACTER SET utf8 COLLATE utf8_general_ci;", mySqlConnection);
                MySqlDataReader reader2 = command.ExecuteReader();
                reader2.Close();
                mySqlConnection.Close();

                // Start Database Rebuild
                // Recieve Backup File From Source
                var rebuildDsFile = "dualshield.sql";
                var rebuildDirectoryPath = LocalMonitor.currentInstallDir + "\\DatabaseRebuild";
                var fullPathForBackupFileForRebuild = rebuildDirectoryPath + "\\" + rebuildDsFile;

                if (!Directory.Exists(rebuildDirectoryPath))
                {
                    Directory.CreateDirectory(rebuildDirectoryPath);
                }
                if (File.Exists(fullPathForBackupFileForRebuild))
                {
                    File.Delete(fullPathForBackupFileForRebuild);
                }
                DataStore.rebuildStatus = "Requesting backup from source server";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // The listener thread starts before the request is sent, so it is waiting when the
                // source pushes the file. While listeningForOtherFile is true, the loop copies
                // recieveFileStatus into rebuildStatus every 500 ms. A final status containing
                // "error" in any case aborts the rebuild.
                DataStore.otherListeningThread = new Thread(() => { DataStore.listenFileThread(fullPathForBackupFileForRebuild); });
                DataStore.otherListeningThread.Start();
                RequestServerBackupFile(LocalMonitor.local.ip, serverRebuildRequest.ServerIpForBackup).GetAwaiter().GetResult();
                while (DataStore.listeningForOtherFile)
                {
                    DataStore.rebuildStatus = DataStore.recieveFileStatus;
                    Thread.Sleep(500);
                }
                if (DataStore.recieveFileStatus.ToLower().Contains("error"))
                {
                    throw new ApplicationException("Error: Failure in backup file transfer");
                }
                DataStore.rebuildStatus = "Backup recieved from source server";
                DataStore.WriteLog(DataStore.rebuildStatus);

                // Invoke Mysql.exe Process To Rebuild
                DataStore.rebuildStatus = "Restoring database from source server backup";
                DataStore.WriteLog(DataStore.rebuildStatus);

                // mysql.exe runs the dump through source. The working directory is DatabaseRebuild
                // so the bare file name resolves, and -D selects the recreated database.
                using (Process process = Process.Start(new ProcessStartInfo
                {
                    CreateNoWindow = false,
                    UseShellExecute = false,
                    FileName = LocalMonitor.currentInstallDir + "\\mysql\\bin\\mysql.exe",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = $"-u\"{LocalMonitor.db_Username}\" -p\"{LocalMonitor.db_Password.Replace("\"", "\\\"")}\" -Ddualshield -e\"source {rebuildDsFile}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = LocalMonitor.currentInstallDir + "\\DatabaseRebuild",
                }))
                {
                    // Standard error is read to its end before standard output, and both are read
                    // again after WaitForExit. A stream already read to its end returns an empty
                    // string, which is not logged.
                    var errorStreamString = process.StandardError.ReadToEnd();
                    if (!String.IsNullOrWhiteSpace(errorStreamString))
                    {
                        DataStore.WriteLog(errorStreamString);
                    }
                    var messageStreamString = process.StandardOutput.ReadToEnd();
                    if (!String.IsNullOrWhiteSpace(messageStreamString))
                    {
                        DataStore.WriteLog(messageStreamString);
                    }

                    process.WaitForExit();

                    errorStreamString = process.StandardError.ReadToEnd();
                    if (!String.IsNullOrWhiteSpace(errorStreamString))
                    {
                        DataStore.WriteLog(errorStreamString);
                    }
                    messageStreamString = process.StandardOutput.ReadToEnd();
                    if (!String.IsNullOrWhiteSpace(messageStreamString))
                    {
                        DataStore.WriteLog(messageStreamString);
                    }
                }

                // Verify if Database Rebuild Complete
                var newTableCount = 0;
                mySqlConnection = new MySqlConnection(conString);
                // Restore success is judged by the number of tables information_schema lists for
                // the restored schema: any count above zero passes, and zero throws.
                var countTablesCommand = new MySqlCommand("SELECT COUNT(*) AS tablecount FROM information_schema.tables WHERE table_schema = 'dualshield';", mySqlConnection);
                mySqlConnection.Open();
                reader2 = countTablesCommand.ExecuteReader();
                while (reader2.Read())
                {
                    newTableCount = Int32.Parse(reader2[0].ToString());
                }
                reader2.Close();
                mySqlConnection.Close();
                if (newTableCount > 0)
                {
                    DataStore.rebuildStatus = $"Database restored from backup successfully. Tables restored: {newTableCount}";
                    DataStore.WriteLog(DataStore.rebuildStatus);
                }
                else
                {
                    throw new ApplicationException("Database not restored from backup!");
                }

                DataStore.rebuildStatus = "Recreating slave channels on target server";
                DataStore.WriteLog(DataStore.rebuildStatus);
                foreach (var slave in slaveChannels)
                {
                    // Configure Channels With Nodes
                    mySqlConnection = new MySqlConnection(conString);
                    // Each peer channel is recreated locally with the host, account, binlog file
                    // and position recorded before the database was dropped, each on its own
                    // short-lived connection. An unset MasterLogPos makes long.Parse throw.
                    var commandForChannelCreation = new MySqlCommand("CHANGE MASTER TO MASTER_HOST=@masterHost, MASTER_USER=@masterUser, MASTER_PASSWORD=@masterPassword, MASTER_LOG_FILE=@masterLogFile, MASTER_LOG_POS=@masterLogPos FOR CHANNEL @channelName;", mySqlConnection);
                    commandForChannelCreation.Parameters.AddWithValue("@masterHost", slave.MasterHost);
                    commandForChannelCreation.Parameters.AddWithValue("@masterUser", slave.MasterUser);
                    commandForChannelCreation.Parameters.AddWithValue("@masterPassword", slave.MasterPassword);
                    commandForChannelCreation.Parameters.AddWithValue("@masterLogFile", slave.MasterLogFile);
                    commandForChannelCreation.Parameters.AddWithValue("@masterLogPos", long.Parse(slave.MasterLogPos));
                    commandForChannelCreation.Parameters.AddWithValue("@channelName", slave.ChannelName);
                    mySqlConnection.Open();
                    reader2 = commandForChannelCreation.ExecuteReader();
                    reader2.Close();
                    mySqlConnection.Close();
                }

                // Gather Self Channel Information
                DataStore.rebuildStatus = "Getting server id";
                DataStore.WriteLog(DataStore.rebuildStatus);
                // This is the channel name peers use for this node: "Server-" plus the local
                // server_id, the same prefix setupSelfAsNode uses.
                var slaveForCurrentHost = new MySqlSlaveChannel();
                // mySqlConnection is whichever connection was last built from conString and has
                // been closed, so it can be opened again here.
                mySqlConnection.Open();
                reader2 = new MySqlCommand("SELECT @@server_id;", mySqlConnection).ExecuteReader();
                while (reader2.Read())
                {
                    slaveForCurrentHost.ChannelName = "Server-" + reader2[0].ToString();
                }
                reader2.Close();
                mySqlConnection.Close();

                DataStore.rebuildStatus = "Gathering information to allow recreation of slave channel for target on healthy nodes";
                DataStore.WriteLog(DataStore.rebuildStatus);
                mySqlConnection.Open();
                // These are read after the restore, so the file and position mark where peers
                // resume. Anything this node logged before that point lies behind their start.
                reader2 = new MySqlCommand("SHOW MASTER STATUS;", mySqlConnection).ExecuteReader();
                while (reader2.Read())
                {
                    DataTable schemaTable = reader2.GetSchemaTable();
                    for (int i = 0; i < reader2.FieldCount; i++)
                    {
                        var result = reader2[i].ToString();
                        var column = (string)schemaTable.Select()[i]["ColumnName"];
                        if (column.Equals("File"))
                        {
                            slaveForCurrentHost.MasterLogFile = result;
                        }
                        if (column.Equals("Position"))
                        {
                            slaveForCurrentHost.MasterLogPos = result;
                        }
                    }
                }
                reader2.Close();
                mySqlConnection.Close();

                // Start Channels On Remote Hosts
                DataStore.rebuildStatus = "Attempting to recreate and start slave channels on other servers";
                DataStore.WriteLog(DataStore.rebuildStatus);
                foreach (var ip in serverIpListWithoutLocalHost)
                {
                    // Create channel on other nodes
                    var connectionForCurrentHost = new MySqlConnection("server=" + ip + ";database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';");
                    // On each peer only the log file and position of its existing channel for this
                    // node are changed, keeping host and account, and then all of that peer's
                    // channels are started. That channel must already exist on the peer under this
                    // name.
                    var commandForSelfChannelCreation = new MySqlCommand("CHANGE MASTER TO MASTER_LOG_FILE=@masterLogFile, MASTER_LOG_POS=@masterLogPos for CHANNEL @channelName; START SLAVE;", connectionForCurrentHost);
                    commandForSelfChannelCreation.Parameters.AddWithValue("@masterLogFile", slaveForCurrentHost.MasterLogFile);
                    commandForSelfChannelCreation.Parameters.AddWithValue("@masterLogPos", long.Parse(slaveForCurrentHost.MasterLogPos));
                    commandForSelfChannelCreation.Parameters.AddWithValue("@channelName", slaveForCurrentHost.ChannelName);
                    connectionForCurrentHost.Open();
                    commandForSelfChannelCreation.ExecuteReader().Close();
                    connectionForCurrentHost.Close();
                }

                // Start Slaves On Target
                DataStore.rebuildStatus = "Starting slaves on target server";
                DataStore.WriteLog(DataStore.rebuildStatus);
                mySqlConnection.Open();
                // Local channels start only after every peer has been re-pointed.
                reader2 = new MySqlCommand("START SLAVE;", mySqlConnection).ExecuteReader();
                reader2.Close();
                mySqlConnection.Close();

                // Confirm Target DualShield Service Running
                DataStore.rebuildStatus = "Starting target server DualShield service";
                DataStore.WriteLog(DataStore.rebuildStatus);
                LocalMonitor.service_DualShield.Refresh();
                // The service is started only if it is Stopped, so toggleDs here starts it.
                if (LocalMonitor.service_DualShield.Status.ToString() == "Stopped")
                {
                    LocalMonitor.toggleDs();
                }

                // Call Rebuilt Server To Start DualShield And Slave
                DataStore.WriteLog("Starting DualShield services on other servers");
                // Peers' application services are started last, once replication is running in
                // both directions.
                foreach (var ip in serverIpListWithoutLocalHost)
                {
                    StartRemoteDsService(ip).GetAwaiter().GetResult();
                }


                DataStore.rebuildStatus = "Finished replication rebuild operation";
                DataStore.WriteLog(DataStore.rebuildStatus);
            }
            catch (Exception e)
            {
                // The error text replaces the status. Completed steps, such as the dropped
                // database or stopped peer services, are not undone.
                DataStore.rebuildStatus = "Error: " + e.Message;
                DataStore.WriteLog(DataStore.rebuildStatus);
            }
        }

        /// <summary>
        /// Repairs broken local channels without reloading data. It optionally stops the
        /// application and takes a safety dump, then finds channels whose IO or SQL thread is not
        /// running. It reads each of those masters' current binlog file and position and restarts
        /// the channel from there. The application service is stopped and restarted only when
        /// backupRequired is true. Failures end the run and are reported through repairStatus.
        /// </summary>
        public static void RepairReplication(bool backupRequired)
        {
            try
            {
                DataStore.repairStatus = "Starting Repair Operation";
                DataStore.WriteLog(DataStore.repairStatus);
                string conStr = "server=127.0.0.1;database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';";
                MySqlConnection mySqlConnection = new MySqlConnection(conStr);

                // Stop Dualshield Service
                if (backupRequired)
                {
                    DataStore.repairStatus = "Stopping DualShield Service";
                    DataStore.WriteLog(DataStore.repairStatus);
                    LocalMonitor.service_DualShield.Refresh();
                    if (LocalMonitor.service_DualShield.Status.ToString() != "Stopped")
                    {
                        LocalMonitor.toggleDs();
                    }
                }

                // Create backup
                if (backupRequired)
                {
                    DataStore.repairStatus = "Creating backup of database";
                    DataStore.WriteLog(DataStore.repairStatus);
                    ProcessStartInfo info = new ProcessStartInfo();
                    info.CreateNoWindow = false;
                    info.UseShellExecute = false;
                    info.FileName = LocalMonitor.currentInstallDir + "\\mysql\\bin\\mysqldump.exe";
                    info.WindowStyle = ProcessWindowStyle.Hidden;

                    var directoryPath = LocalMonitor.currentInstallDir + "\\DatabaseBackups\\";

                    // Ensure the directory exists
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    string filename = "DualShield_Backup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".sql";

                    // the single transaction prevents locking tables while backing up
                    // master data = 1 adds the log file and log position to the dump so it does not have to be queried in this app explicityly (no locking)
                    // if you start the mysqldump with the --master-data=1 parameter, it will flush all the tables and acquire the read lock. 
                    // When all tables are locked, it will read master log position and file name for you and then it will release the lock and continue the dump.
                    // it means that the table flush is done only for a very short time.
                    info.Arguments = $"-u\"{LocalMonitor.db_Username}\" -p\"{LocalMonitor.db_Password.Replace("\"", "\\\"")}\" --single-transaction --master-data=1 --opt DualShield --result-file=\"{directoryPath}{filename}\"";

                    // redirect the output if we want to parse it in this app, otherwise let it be echoed
                    info.RedirectStandardOutput = true;

                    using (Process process = Process.Start(info))
                    {
                        process.WaitForExit();
                    }
                    if (!File.Exists($"{directoryPath}{filename}"))
                    {
                        throw new ApplicationException("Backup file not created by mysqldump. Aborting replication repair!");
                    }
                    DataStore.repairStatus = "Completed backup of database";
                    DataStore.WriteLog(DataStore.repairStatus);
                }

                // Attemp Repair with Reset
                DataStore.repairStatus = "Gathering information on slave channels to be repaired";
                DataStore.WriteLog(DataStore.repairStatus);
                List<MySqlSlaveChannel> channelsRequiringRepair = new List<MySqlSlaveChannel>();
                mySqlConnection.Open();
                // SHOW SLAVE STATUS returns one row per channel. Schema rows name the columns, so
                // values are picked by column name rather than by position.
                MySqlCommand command = new MySqlCommand("SHOW SLAVE STATUS;", mySqlConnection);
                var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    bool requiresRepair = false;
                    MySqlSlaveChannel mySqlSlaveChannel = new MySqlSlaveChannel();
                    DataTable schemaTable = reader.GetSchemaTable();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var result = reader[i].ToString();
                        var column = (string)schemaTable.Select()[i]["ColumnName"];
                        if (column.Equals("Master_Host"))
                        {
                            mySqlSlaveChannel.MasterHost = result;
                            DataStore.WriteLog($"{result}");
                        }
                        if (column.Equals("Channel_Name"))
                        {
                            mySqlSlaveChannel.ChannelName = result;
                        }
                        // && binds tighter than ||, so a channel needs repair if either thread
                        // column is anything other than "yes" in lower case. For example, "No" or
                        // "Connecting" for the IO thread both mark the channel.
                        if (column.Equals("Slave_SQL_Running") && result.ToLower() != "yes" ||
                            column.Equals("Slave_IO_Running") && result.ToLower() != "yes")
                        {
                            requiresRepair = true;
                        }
                    }
                    if (requiresRepair)
                    {
                        channelsRequiringRepair.Add(mySqlSlaveChannel);
                    }
                }
                reader.Close();
                mySqlConnection.Close();

                DataStore.repairStatus = $"Total number of channels requiring repair: { channelsRequiringRepair .Count}";
                DataStore.WriteLog(DataStore.repairStatus);
                // Each failed channel's master is queried for its current binlog file and position
                // over a direct connection that uses the local credentials.
                foreach (var slave in channelsRequiringRepair)
                {
                    // Gather file and position of each failed slaves target
                    var connectionForRepair = new MySqlConnection("server=" + slave.MasterHost + ";database=mysql;uid='" + LocalMonitor.db_Username.Replace("'", "''") + "';pwd='" + LocalMonitor.db_Password.Replace("'", "''") + "';");
                    connectionForRepair.Open();
                    var commandForRepair = new MySqlCommand("SHOW MASTER STATUS;", connectionForRepair);
                    var resultForRepair = commandForRepair.ExecuteReader();
                    while (resultForRepair.Read())
                    {
                        DataTable schemaTable = resultForRepair.GetSchemaTable();
                        for (int i = 0; i < resultForRepair.FieldCount; i++)
                        {
                            var result = resultForRepair[i].ToString();
                            var column = (string)schemaTable.Select()[i]["ColumnName"];
                            if (column.Equals("File"))
                            {
                                slave.MasterLogFile = result;
                            }
                            if (column.Equals("Position"))
                            {
                                slave.MasterLogPos = result;
                            }
                        }
                    }
                    resultForRepair.Close();
                    connectionForRepair.Close();
                }
                DataStore.repairStatus = "All information gathered";
                DataStore.WriteLog(DataStore.repairStatus);
                DataStore.repairStatus = "Attempting repair of slave channels";
                DataStore.WriteLog(DataStore.repairStatus);
                foreach (var slave in channelsRequiringRepair)
                {
                    // Update Slave With Info
                    mySqlConnection = new MySqlConnection(conStr);
                    // Stops only this channel, moves it to the master's current position so it
                    // resumes from that master's present end of log, then starts every channel. An
                    // unset MasterLogPos makes long.Parse throw.
                    var commandForRepair = new MySqlCommand("STOP SLAVE FOR CHANNEL @channelName; CHANGE MASTER TO MASTER_LOG_FILE=@masterLogFile, MASTER_LOG_POS=@masterLogPos for CHANNEL @channelName; START SLAVE;", mySqlConnection);
                    commandForRepair.Parameters.AddWithValue("@channelName", slave.ChannelName);
                    commandForRepair.Parameters.AddWithValue("@masterLogFile", slave.MasterLogFile);
                    commandForRepair.Parameters.AddWithValue("@masterLogPos", long.Parse(slave.MasterLogPos));
                    mySqlConnection.Open();
                    reader = commandForRepair.ExecuteReader();
                    reader.Close();
                    mySqlConnection.Close();
                }
                DataStore.repairStatus = "Completed repair of slave channels";
                DataStore.WriteLog(DataStore.repairStatus);
                // The restart mirrors the stop at the top: it happens only when backupRequired is
                // true, and only if the service is currently Stopped.
                if (backupRequired)
                {
                    // Start Dualshield Service
                    DataStore.repairStatus = "Starting DualShield Service";
                    DataStore.WriteLog(DataStore.repairStatus);
                    LocalMonitor.service_DualShield.Refresh();
                    if (LocalMonitor.service_DualShield.Status.ToString() == "Stopped")
                    {
                        LocalMonitor.toggleDs();
                    }
                }
                DataStore.repairStatus = "Finished Repair Operation";
                DataStore.WriteLog(DataStore.repairStatus);
            }
            catch (Exception e)
            {
                // Only the message is recorded; channels repaired before the failure keep their
                // new positions.
                DataStore.repairStatus = "Error: " + e.Message;
                DataStore.WriteLog(DataStore.repairStatus);
            }
        }
    }
}
