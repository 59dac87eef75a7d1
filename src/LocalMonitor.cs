/*
 * Watches a local Windows host that runs a Tomcat-hosted application service and a MySQL server,
 * and tracks MySQL replication between up to ten nodes. checkLocal is a timer handler with two
 * modes. On the first run (service_DualShield still null) it finds the services, reads JVM
 * settings from the registry and database settings from server.xml, then discovers replication
 * peers and starts one polling thread per node. On later runs it refreshes service state and
 * uptime, turns the per-channel snapshots the threads store in servers into an error list, and may
 * auto-skip errors and send alerts. All results go into the shared static DataPacket local.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.ServiceProcess;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Xml.Linq;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Resources;
using System.Timers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Data.Common;

namespace DSAssist
{
    public static class LocalMonitor
    {
        /// <summary>
        /// Holds the Tomcat folder during setup. checkLocal later strips "\tomcat", leaving the
        /// install root. getDualShieldVersion expects the first form and parseDas5 expects the
        /// second, so call order matters.
        /// </summary>
        public static string path_DualShield;
        public static string path_MySQL;

        /// <summary>
        /// Built from the first five characters of the version string with the dots removed, e.g.
        /// "5.9.5" gives 595. IsDualShieldFullyLoaded compares it with 599 and parseServerXML
        /// compares it with 594.
        /// </summary>
        public static int dualshield_Version;
        public static string currentFQDN;
        public static string db_Name;
        public static string db_Username;
        public static string db_Password;
        public static string db_RootUser;
        public static string db_RootPass;
        public static string currentDBLoc;

        /// <summary>
        /// Null until checkSetup finds the service. checkLocal takes a null value to mean that
        /// first-run setup has not finished.
        /// </summary>
        public static ServiceController service_DualShield = null;
        public static ServiceController service_MySQL = null;
        public static DataPacket local = new DataPacket();
        /// <summary>
        /// Name of the Tomcat executable found under bin, without ".exe". checkLocal passes it to
        /// GetProcessesByName to work out the service uptime.
        /// </summary>
        public static string tomcat = null;

        /// <summary>
        /// A value of 1 means only the local node is known. checkServer loops only while this is
        /// greater than 1.
        /// </summary>
        public static int servercount = 1;
        public static Thread worker1;
        public static Thread worker2;
        public static Thread worker3;
        public static Thread worker4;
        public static Thread worker5;
        public static Thread worker6;
        public static Thread worker7;
        public static Thread worker8;
        public static Thread worker9;
        public static Thread worker10;
        /// <summary>
        /// The array is built from worker1..worker10 while they are still null, so it starts as ten
        /// null slots. startThreads fills slot serverID - 1, and the named fields are never
        /// assigned.
        /// </summary>
        public static Thread[] workerThreads = new[] { worker1, worker2, worker3, worker4, worker5, worker6, worker7, worker8, worker9, worker10 };
        /// <summary>
        /// Indexed by MySQL server_id minus one. FindAllReplicationNodes rebuilds it with ten slots
        /// and then trims it to servercount.
        /// </summary>
        public static MySQLServer[] servers = new MySQLServer[10];
        /// <summary>
        /// Rules for autoResolveErrors. Each has an error number id and a table name tn, and either
        /// may be "*". The array is iterated with no null check, so it must be loaded before an SQL
        /// error is flagged.
        /// </summary>
        public static MySQLError[] skipErrors;

        public static string currentInstallDir;
        /// <summary>
        /// Set by startThreads. Each worker thread checks it between polls and exits once it is
        /// false.
        /// </summary>
        public static bool isRunning = false;
        /// <summary>
        /// When true, the database credentials come from stored configuration. parseServerXML then
        /// leaves db_Username and db_Password alone, and checkLocal skips grantRootAccess.
        /// </summary>
        public static bool read_Config = false;
        /// <summary>
        /// Master switch for autoResolveErrors and generateAlerts in checkLocal's refresh branch.
        /// </summary>
        public static bool skipping = true;
        /// <summary>
        /// Serialises writes into servers from the worker threads through updateServer.
        /// </summary>
        private static object monitorLock = new object();
        public static bool isCustomMySQL;
        
        /// <summary>
        /// True while FindAllReplicationNodes runs. checkLocal checks it so a timer tick does not
        /// start a second discovery.
        /// </summary>
        public static bool discovering = false;

        public static int serverID;
        /// <summary>
        /// Port of the Connector in the SSO Service of server.xml. IsDualShieldFullyLoaded sends
        /// its ping to this port.
        /// </summary>
        public static int dualShield_PingPort;
        /// <summary>
        /// Set when a tick sees MySQL stopped. Once MySQL runs again, checkLocal rediscovers the
        /// nodes and clears the flag only if discovery succeeds.
        /// </summary>
        public static bool mysqlWasShutdown = false;

        /// <summary>
        /// Stops the service unless it already reports Stopped, then polls every 500 ms until it
        /// does. There is no timeout, so the caller blocks until the service reaches that state.
        /// Any exception, including a null service_DualShield before checkSetup has run, is logged
        /// and not thrown.
        /// </summary>
        public static void stopDs() //Disables the Service
        {
            try
            {
                service_DualShield.Refresh();
                local.status = service_DualShield.Status.ToString();
                if (!local.status.Equals("Stopped"))
                {
                    service_DualShield.Stop();
                    while ((service_DualShield.Status.ToString()) != "Stopped")
                    {
                        System.Threading.Thread.Sleep(500);
                        service_DualShield.Refresh();
                    }
                }
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error stopping DS Service: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Mirror of stopDs: starts the service unless it already reports Running, then polls every
        /// 500 ms with no timeout until Running is seen. Failures are logged and swallowed.
        /// </summary>
        public static void startDs() //Enables the Service
        {
            try
            {
                service_DualShield.Refresh();
                local.status = service_DualShield.Status.ToString();
                if (!local.status.Equals("Running"))
                {
                    service_DualShield.Start();
                    while ((service_DualShield.Status.ToString()) != "Running")
                    {
                        Thread.Sleep(500);
                        service_DualShield.Refresh();
                    }
                }
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error stopping DS Service: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Any state other than Stopped, including pending and paused states, counts as running and
        /// is stopped. Only an exact Stopped status leads to a start. Each branch blocks, polling
        /// every 500 ms, until its target state is reached.
        /// </summary>
        public static void toggleDs()
        {
            try
            {
                service_DualShield.Refresh();
                local.status = service_DualShield.Status.ToString();
                if (!local.status.Equals("Stopped"))
                {
                    service_DualShield.Stop();
                    while ((service_DualShield.Status.ToString()) != "Stopped")
                    {
                        System.Threading.Thread.Sleep(500);
                        service_DualShield.Refresh();
                    }
                }
                else
                {
                    service_DualShield.Start();
                    while ((service_DualShield.Status.ToString()) != "Running")
                    {
                        Thread.Sleep(500);
                        service_DualShield.Refresh();
                    }
                }
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error toggling DS Service: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Same toggle logic as toggleDs, applied to the MySQL service, and it records the observed
        /// state in local.status_db.
        /// </summary>
        public static void toggleMySql()
        {
            try
            {
                service_MySQL.Refresh();
                local.status_db = service_MySQL.Status.ToString();
                if (!local.status_db.Equals("Stopped"))
                {
                    service_MySQL.Stop();
                    while ((service_MySQL.Status.ToString()) != "Stopped")
                    {
                        System.Threading.Thread.Sleep(500);
                        service_MySQL.Refresh();
                    }
                }
                else
                {
                    service_MySQL.Start();
                    while ((service_MySQL.Status.ToString()) != "Running")
                    {
                        Thread.Sleep(500);
                        service_MySQL.Refresh();
                    }
                }
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error toggling MySQL Service: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Timer callback, so its work repeats on every tick. Setup is retried on each tick until
        /// service_DualShield is set. After that, only the refresh branch runs.
        /// </summary>
        public static void checkLocal(object sender, ElapsedEventArgs e)
        {
            if (service_DualShield == null)
            {
                try
                {
                    //Finds DualShield and MySQL Services on the Server
                    //Then Parses the Service Info for the ServerCMDs and Stores them for usage
                    if (!checkSetup()) { return; }
                    string key_DualShield = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Apache Software Foundation\Procrun 2.0\DualShield" +
                            "\\Parameters\\Java";
                    string val_DualShield = "Jvm";
                    // The Procrun Jvm value points at jvm.dll inside the bundled JRE. Replacing
                    // that tail gives the sibling Tomcat folder, e.g. c:\x\jre\bin\server\jvm.dll
                    // becomes c:\x\tomcat. A missing value makes ToString throw, which the outer
                    // catch logs.
                    path_DualShield = Registry.GetValue(key_DualShield, val_DualShield, null).ToString().ToLower().Replace(@"jre\bin\server\jvm.dll", "tomcat");
                    // The first executable found wins, checked in the order 8, 7, 6, 9. If none
                    // exists, tomcat stays null.
                    if (File.Exists(path_DualShield + @"\bin\tomcat8.exe"))
                    {
                        tomcat = "tomcat8";
                    }
                    else if (File.Exists(path_DualShield + @"\bin\tomcat7.exe"))
                    {
                        tomcat = "tomcat7";
                    }
                    else if (File.Exists(path_DualShield + @"\bin\tomcat6.exe"))
                    {
                        tomcat = "tomcat6";
                    }
                    else if (File.Exists(path_DualShield + @"\bin\tomcat9.exe"))
                    {
                        tomcat = "tomcat9";
                    }
                    if (!isCustomMySQL)
                    {
                        // The bundled MySQL sits beside Tomcat, e.g. c:\x\tomcat becomes
                        // c:\x\mysql\bin. A custom install keeps the path that checkSetup read
                        // from the registry.
                        path_MySQL = path_DualShield.ToLower().Replace(@"\tomcat", "") + @"\mysql\bin";
                    }
                    string key_DualShieldJVMMS = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Apache Software Foundation\Procrun 2.0\DualShield" +
                            "\\Parameters\\Java";
                    string val_DualShieldJVMMS = "JvmMs";
                    // Unboxing to int needs a DWORD value. A missing value returns null, the
                    // unboxing throws, and the outer catch ends setup for this tick.
                    local.jvmms = (int)Registry.GetValue(key_DualShieldJVMMS, val_DualShieldJVMMS, null);

                    string key_DualShieldJVMMX = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Apache Software Foundation\Procrun 2.0\DualShield" +
                            "\\Parameters\\Java";
                    string val_DualShieldJVMMX = "JvmMx";
                    local.jvmmx = (int)Registry.GetValue(key_DualShieldJVMMX, val_DualShieldJVMMX, null);

                    string key_DualShieldJVMO = @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Apache Software Foundation\Procrun 2.0\DualShield" +
                            "\\Parameters\\Java";
                    string val_DualShieldJVMO = "Options";
                    // Options is read as a multi-string value, so the cast gives one array element
                    // per JVM option.
                    local.options = (string[])Registry.GetValue(key_DualShieldJVMO, val_DualShieldJVMO, null);

                    // Must run before parseServerXML, which uses dualshield_Version to decide
                    // whether to decrypt the database password. Both calls still need
                    // path_DualShield to end in the Tomcat folder.
                    getDualShieldVersion();
                    parseServerXML(path_DualShield + @"\conf\server.xml");

                    // From here on, path_DualShield is the install root. parseDas5 relies on this
                    // because it appends "\tomcat\logs".
                    path_DualShield = path_DualShield.Replace("\\tomcat", "");
                    // checkSetup has already tried this. It is tried again because a failed or
                    // ambiguous lookup leaves local.ip null.
                    if (local.ip == null) { findLocalIP(); }
                    // With two or more IPv4 addresses, setup stops before discovery.
                    // service_DualShield is already set, so later ticks go straight to the refresh
                    // branch.
                    if (local.ipquery)
                    {
                        return;
                    }
                    DataStore.SaveAll();
                    if (!read_Config)
                    {
                        // Only when credentials came from server.xml rather than stored
                        // configuration.
                        grantRootAccess();
                    }
                    local.dbuser = db_Username;

                    // On discovery failure, threads are not started and the fully-loaded check is
                    // skipped. Because service_DualShield is now set, discovery is next retried
                    // only after MySQL is seen stopped and restarted.
                    if (discovering || !FindAllReplicationNodes())
                    {
                        return;
                    }
                    if (servercount > 1)
                    {
                        // FindAllReplicationNodes has usually started the threads already.
                        // startThreads returns at once when isRunning is true, so this call is
                        // then a no-op.
                        startThreads();

                    }
                    try
                    {
                        // Blocks the timer thread for at most the 500 ms HTTP timeout. A timeout
                        // or connection failure arrives wrapped in an AggregateException and is
                        // caught below.
                        local.dualShieldFullyLoaded = IsDualShieldFullyLoaded().Result;
                    }
                    catch (Exception ex)
                    {
                        DataStore.WriteLog("Error getting dualshield status: " + ex.Message);
                        local.dualShieldFullyLoaded = false;
                    }
                }
                catch (Exception ex)
                {
                    DataStore.WriteLog("Error in Main Command: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                }
            }
            else
            {
                try
                {
                    service_DualShield.Refresh();
                    local.status = service_DualShield.Status.ToString();
                    service_MySQL.Refresh();
                    local.status_db = service_MySQL.Status.ToString();
                    if (!local.status.Equals("Stopped"))
                    {
                        // Uptime comes from the first Tomcat process found. If none is running,
                        // indexing [0] throws and the rest of this status block is skipped for
                        // this tick. The format has no padding: 1 day, 2 hours, 3 minutes and 4
                        // seconds becomes "1:2:3:4".
                        DateTime startTime = System.Diagnostics.Process.GetProcessesByName(tomcat)[0].StartTime;
                        TimeSpan runtime = DateTime.Now.Subtract(startTime);
                        local.uptime = runtime.Days.ToString() + ":" + runtime.Hours.ToString() +
                                ":" + runtime.Minutes.ToString() + ":" + runtime.Seconds.ToString();
                    }
                    if (!local.status_db.Equals("Stopped"))
                    {
                        // Rediscovers nodes after MySQL comes back from a stop. The flag stays
                        // set, so this retries on each tick, until discovery succeeds.
                        if (mysqlWasShutdown && !discovering && FindAllReplicationNodes())
                        {
                            mysqlWasShutdown = false;
                        }
                        
                        DateTime startTimeDb = System.Diagnostics.Process.GetProcessesByName("mysqld")[0].StartTime;
                        TimeSpan runtimeDb = DateTime.Now.Subtract(startTimeDb);
                        local.uptime_db = runtimeDb.Days.ToString() + ":" + runtimeDb.Hours.ToString() +
                                ":" + runtimeDb.Minutes.ToString() + ":" + runtimeDb.Seconds.ToString();
                    }
                    else
                    {
                        mysqlWasShutdown = true;
                    }
                }
                catch (Exception ex)
                {
                    DataStore.WriteLog("Error Finding Service Status: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                }
                try
                {
                    local.name = Environment.MachineName;
                    // Rebuilds local's error list from the latest snapshots the worker threads
                    // stored in servers.
                    checkReplicationStatus();
                    // Auto-skip and alerting run only when the rebuild found errors and skipping
                    // is enabled.
                    if (local.errorCount > 0 && skipping)
                    {
                        autoResolveErrors();
                        generateAlerts();
                    }
                }
                catch (Exception ex)
                {
                    DataStore.WriteLog("Error in Refresh Code: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                }

                try
                {
                    // Repeated on every tick so that local.dualShieldFullyLoaded follows the
                    // service as it starts and stops. Any failure counts as not loaded.
                    local.dualShieldFullyLoaded = IsDualShieldFullyLoaded().Result;
                }
                catch (Exception)
                {
                    local.dualShieldFullyLoaded = false;
                }
            }
        }

        /// <summary>
        /// Returns true only when the ping answers 200 OK within 500 ms. Builds with version number
        /// above 599 use /sso/ping and older ones use /appsso/ping, e.g. 595 uses /appsso/ping. A
        /// timeout surfaces as an exception to the caller rather than as false.
        /// </summary>
        private static async Task<bool> IsDualShieldFullyLoaded()
        {
            bool fullyLoaded = false;
            var fullyLoadedCheckUrl = dualshield_Version > 599
                ? $"https://{local.ip}:{dualShield_PingPort}/sso/ping"
                : $"https://{local.ip}:{dualShield_PingPort}/appsso/ping";

            using (var handler = new HttpClientHandler())
            {
                handler.ServerCertificateCustomValidationCallback = ValidationCallBack;

                using (HttpClient httpClient = new HttpClient(handler))
                {
                    httpClient.Timeout = new TimeSpan(0, 0, 0, 0, 500);
                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, fullyLoadedCheckUrl);
                    HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(httpRequestMessage);
                    if (httpResponseMessage.StatusCode == HttpStatusCode.OK)
                        fullyLoaded = true;
                }
            }

            return fullyLoaded;
        }

        private static bool ValidationCallBack(HttpRequestMessage arg1, X509Certificate2 arg2, X509Chain arg3, SslPolicyErrors arg4)
        {
            return true;
        }

        /// <summary>
        /// Clears both service fields first, so a failed search leaves them null rather than stale.
        /// Returns false only when the application service is missing. A missing MySQL service
        /// still returns true with service_MySQL null, and later refresh ticks then throw and log.
        /// </summary>
        public static bool checkSetup()
        {
            service_DualShield = null;
            service_MySQL = null;

            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                // Names are compared in lower case, and the first service named "dualshield
                // server" or "dualshield" is used.
                if (service.ServiceName.ToLower().Equals("dualshield server") || service.ServiceName.ToLower().Equals("dualshield"))
                {
                    service_DualShield = service;
                    break;
                }
            }
            if (service_DualShield == null) { return false; }
            foreach (ServiceController service in services)
            {
                // The exact name "mysql(dual)" marks the bundled MySQL. Otherwise the first
                // service whose name contains "mysql" is taken as a custom install.
                if (service.ServiceName.ToLower().Equals("mysql(dual)"))
                {
                    service_MySQL = service;
                    isCustomMySQL = false;
                    break;
                }
            }
            if (service_MySQL == null)
            {
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName.ToLower().Contains("mysql"))
                    {
                        service_MySQL = service;
                        string key_mysqlLoc = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + service_MySQL.ServiceName;
                        string val_mysqlLoc = "ImagePath";
                        // Takes the text between the first pair of double quotes in ImagePath and
                        // drops "\mysqld.exe", e.g. "\"C:\m\bin\mysqld.exe\" --defaults-file=..."
                        // gives C:\m\bin. An unquoted ImagePath makes [1] throw, and the exception
                        // propagates out of checkSetup.
                        path_MySQL = Registry.GetValue(key_mysqlLoc, val_mysqlLoc, null).ToString().Split('"')[1].Replace("\\mysqld.exe","");
                        DataStore.WriteLog("Found Custom MySQLPath : " + path_MySQL);
                        isCustomMySQL = true;
                        DataStore.WriteLog("Found Custom MySQL Installation : " + service.ServiceName);
                        break;
                    }
                }
            }
            //find local ip address:
            findLocalIP();
            return true;
        }

        public static void getDualShieldVersion()
        {
            try
            {
                // products.info sits beside the Tomcat folder. Replace swaps every "tomcat" in the
                // path, so this must run while the path still ends in the Tomcat folder.
                string[] productinfo = File.ReadAllLines(path_DualShield.Replace("tomcat", "products.info"));
                foreach (var line in productinfo)
                {
                    if (line.ToLower().Contains("version_dualshield"))
                    {
                        int.TryParse(line.ToLower().Replace("version_dualshield=", "").Trim().Substring(0, 5).Replace(".", ""), out dualshield_Version);
                        DataStore.WriteLog("DualShield Version : " + dualshield_Version.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                DataStore.WriteLog("Could not find DualShield Version : " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads das5.log with FileShare.ReadWrite so the file can be opened while Tomcat still
        /// writes to it. Finds the last line containing "DualShield Initialized", parses the text
        /// before its first comma as a date and only logs the result. An unparsable date logs
        /// DateTime.MinValue, and all errors are swallowed.
        /// </summary>
        public static void parseDas5()
        {
            try
            {
                string res = null;
                List<string> das5log = new List<string>();
                using (var fileStream = new FileStream(path_DualShield + "\\tomcat\\logs\\das5.log",
                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var streamReader = new StreamReader(fileStream))
                {
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        das5log.Add(line);
                    }
                }
                foreach (var das5line in das5log)
                {
                    if (das5line == null) { break; }
                    if (das5line.Contains("DualShield Initialized"))
                    {
                        res = das5line;
                    }
                }
                if (res != null)
                {
                    DataStore.WriteLog("Attempting to Parse DateTime from Log");
                    DateTime d1;
                    DateTime.TryParse(res.Split(',')[0], out d1);
                    DataStore.WriteLog(d1.ToString());
                }
            }
            catch (Exception ex) { }
        }

        public static bool FindAllReplicationNodes()
        {

            // Set before any work and cleared on every return path, so checkLocal cannot start an
            // overlapping discovery.
            discovering = true;
            string constr = "server=127.0.0.1;" +
                            "database=mysql;" +
                            "uid='" + db_Username.Replace("'", "''") + "';" +
                            "pwd='" + db_Password.Replace("'", "''") + "';";
            // Starts from scratch each time: ten empty slots and a count of 1 for the local node.
            servers = new MySQLServer[10];
            local.serverIPList = new string[10];
            servercount = 1;
            int it = 0;
            try
            {
                using (MySqlConnection conn = new MySqlConnection(constr))
                {
                    conn.Open();
                    MySqlCommand cmdSrcID = new MySqlCommand("SELECT @@server_id;", conn);
                    MySqlDataReader rdrSrcID = cmdSrcID.ExecuteReader();
                    rdrSrcID.Read();
                    DataTable schemaTableSrc = rdrSrcID.GetSchemaTable();

                    // A server_id of 0, or an unparsable value, is treated as a standalone server
                    // with no replication. It returns true with servers left all null, so no
                    // worker threads start.
                    int.TryParse(rdrSrcID[0].ToString(), out int currentServerId);
                    if (currentServerId == 0)
                    {
                        //single server not setup for replication - return true
                        rdrSrcID.Close();
                        conn.Close();
                        local.serverIPList[0] = local.ip;
                        discovering = false;
                        return true;
                    }
                    serverID = currentServerId;
                    // Converts to a zero-based slot: server_id 2 puts the local node at index 1
                    // with serverID 2.
                    currentServerId--;
                    local.serverIPList[currentServerId] = local.ip;
                    servers[currentServerId] = new MySQLServer(local.ip);
                    servers[currentServerId].serverID = currentServerId + 1;

                    rdrSrcID.Close();

                    MySqlCommand cmd = new MySqlCommand("show slave status;", conn);
                    MySqlDataReader rdr = cmd.ExecuteReader();

                    // Each row of SHOW SLAVE STATUS is one replication channel. Its Master_Host is
                    // placed in the next free slot, skipping the local slot. Example: local
                    // server_id 2 with channels from A and B puts A at 0, skips 1 and puts B at 2,
                    // giving servercount 3.
                    while (rdr.Read())
                    {
                        int i = 0;
                        string[] results = new string[rdr.FieldCount];
                        string[] defs = new string[rdr.FieldCount];
                        schemaTableSrc = rdr.GetSchemaTable();
                        for (; i < rdr.FieldCount; i++)
                        {
                            results[i] = rdr[i].ToString();
                            // Column names are looked up through the reader's schema table, so
                            // fields are matched by name rather than by position.
                            defs[i] = (string)schemaTableSrc.Select()[i]["ColumnName"];
                            if (defs[i].Equals("Master_Host"))
                            {
                                if (it == currentServerId)
                                {
                                    it++;
                                }
                                local.serverIPList[it] = results[i];
                                servers[it] = new MySQLServer(results[i]);
                                servers[it].serverID = it + 1;
                                it++;
                                servercount++;

                            }
                        }
                    }
                    // Drops the unused trailing slots. From then on, the array length equals the
                    // number of known nodes.
                    Array.Resize(ref servers, servercount);
                    Array.Resize(ref local.serverIPList, servercount);
                    local.serverCount = servercount;
                    rdr.Close();
                    if (!isRunning)
                    {
                        // Starts the polling threads on the first successful discovery. Later
                        // discoveries only replace servers, and the running threads keep their own
                        // MySQLServer objects.
                        startThreads();
                    }
                }
            }
            catch
            {
                //error connecting/parsing
                discovering = false;
                // Any connection, query or index failure, such as a server_id above 10, returns
                // false so checkLocal can retry later.
                return false;
            }
            discovering = false;
            return true;
        }
        public static void findLocalIP()
        {
            try
            {
                // Resolves the machine's own host name and gathers its IPv4 addresses into
                // local.ipConflict, which has ten slots. An eleventh address throws and is logged.
                var IPHostEntry = Dns.GetHostEntry(Dns.GetHostName());

                int ipc = 0;
                local.ipConflict = new string[10];
                foreach (IPAddress IPAddr in IPHostEntry.AddressList)
                {
                    if (IPAddr.AddressFamily == AddressFamily.InterNetwork)
                    {
                        local.ipConflict[ipc] = IPAddr.ToString();
                        ipc++;
                        if (ipc >= 2)
                        {
                            local.ipquery = true;
                        }
                    }
                }
                // local.ip is set and saved only when exactly one IPv4 address exists. With two or
                // more, ipquery is left true for checkLocal to act on. With none, nothing changes.
                if (ipc == 1)
                {
                    local.ip = local.ipConflict[0];
                    DataStore.SaveAll();
                }
            }
            catch (Exception ex) { DataStore.WriteLog("Failed to Get IP via local hostname lookup - " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace); }
        }

        public static void startThreads()
        {
            if (isRunning)
            {
                return;
            }
            isRunning = true;
            // One thread per non-null server, stored at slot serverID - 1. In C# 5 and later, each
            // lambda captures its own loop variable. These are foreground threads that run until
            // isRunning is false or servercount drops to 1.
            foreach (var server in servers)
            {
                if (server == null) { continue; }
                workerThreads[server.serverID - 1] = new Thread(new ThreadStart(
                    () => { checkServer(server, server.serverID - 1); }
                    ));
                workerThreads[server.serverID - 1].Start();
            }
        }
        public static void updateServer(MySQLServer server, int i)
        {
            lock (monitorLock)
            {
                // servers[i] is replaced under the lock. checkReplicationStatus reads the array on
                // the timer thread.
                servers[i] = server;
            }
        }

        public static void checkServer(MySQLServer server, int i)
        {
            try
            {
                if (server == null)
                {
                    DataStore.WriteLog("Monitoring Thread: Server was null, exiting.. : Thread " + i);
                    return;
                }
                // Polls the node about every five seconds. Each pass clears the MySQLServer object
                // with reset, then refills it from that node's SHOW SLAVE STATUS, using the row
                // number chlen as the channel slot.
                while (isRunning && servercount > 1)
                {
                    server.reset();
                    // Single quotes in the credentials are doubled because the values sit inside
                    // quoted connection-string fields. local.connectionTimeout limits how long an
                    // unreachable node can stall the loop.
                    string constr = string.Format("server={0};" +
                            "database=mysql;" +
                            "uid='{1}';" +
                            "pwd='{2}';" +
                            "ConnectionTimeout={3};",
                            server.ip,
                            db_Username.Replace("'", "''"),
                            db_Password.Replace("'", "''"),
                            local.connectionTimeout
                            );
                    try
                    {
                        using (MySqlConnection conn = new MySqlConnection(constr))
                        {
                            conn.Open();
                            MySqlCommand cmd = new MySqlCommand("show slave status;", conn);
                            MySqlDataReader rdr = cmd.ExecuteReader();
                            int chlen = 0;
                            while (rdr.Read())
                            {
                                int j = 0;
                                DataTable schemaTable = rdr.GetSchemaTable();
                                for (; j < rdr.FieldCount; j++)
                                {
                                    string val = rdr[j].ToString();
                                    string def = (string)schemaTable.Select()[j]["ColumnName"];
                                    if (def.Equals("Master_Host"))
                                    {
                                        server.slaveIP[chlen] = val;
                                    }
                                    else if (def.Equals("Slave_IO_Running") && val.ToLower().Contains("yes"))
                                    {
                                        j++;
                                        val = rdr[j].ToString();
                                        if (val.ToLower().Contains("yes"))
                                        {
                                            server.slaveStatus[chlen] = "Good";
                                        }
                                        else
                                        {
                                            server.slaveStatus[chlen] = "Error";
                                        }

                                    }
                                    else if (def.Equals("Slave_IO_Running") && val.ToLower().Contains("no"))
                                    {
                                        server.slaveStatus[chlen] = "Error";
                                    }
                                    else if (def.Equals("Slave_IO_Running") && val.ToLower().Contains("connecting"))
                                    {
                                        server.slaveStatus[chlen] = "Network Issue";
                                    }
                                    else if (def.Equals("Last_IO_Error") && val != null && !val.Equals(""))
                                    {
                                        server.IOError[chlen] = val;
                                    }
                                    else if (def.Equals("Last_SQL_Errno") && val != null && !val.Equals(""))
                                    {
                                        server.SQLErrno[chlen] = val;
                                    }
                                    else if (def.Equals("Last_SQL_Error") && val != null && !val.Equals(""))
                                    {
                                        server.SQLError[chlen] = val;
                                    }
                                    else if (def.Equals("Channel_Name"))
                                    {
                                        // The channel name is kept per slot so the skip commands
                                        // can target the same channel.
                                        server.SQLChannelError[chlen] = val;
                                    }
                                }
                                chlen++;
                            }
                            rdr.Close();
                        }

                    }
                    catch (Exception ex)
                    {
                        DataStore.WriteLog("Error in check server method: " + ex.Message);
                        // On a connection or query failure, each of the servercount - 1 channel
                        // slots gets the exception text, e.g. two slots for three nodes.
                        // checkReplicationStatus then reports it as an unrecognised status.
                        for (int ch = 0; ch < servercount - 1; ch++)
                        {
                            server.slaveStatus[ch] = ex.Message;
                        }
                    }
                    updateServer(server, i);
                    //sleep for 5 seconds
                    for (int k = 0; k < 5000; k += 100)
                    {
                        if (!isRunning)
                        {
                            return;
                        }
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            catch (Exception ex)
            {
                DataStore.WriteLog("Slave Monitoring Error on " + server.ip + ": " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
            }
        }

        public static void checkReplicationStatus()
        {
            // Rebuilds the error list on every tick. Nodes are walked in array order, and the walk
            // stops at the first null slot. A null channel slot ends that node's channels.
            local.resetErrors();
            // A running position across all nodes' channels. It is recorded as errorIndexes and
            // advanced by each Good channel and each reported error. Example: channels [Good,
            // Error] give Good to 2, the error recorded at 2, and then 3.
            int i = 1;
            foreach (var server in servers)
            {
                if (server == null) { break; }
                bool error = false;
                int ch = 0;

                foreach (var slave in server.slaveStatus)
                {
                    if (slave == null)
                    {
                        ch++;
                        break;
                    }
                    if (slave.Equals("Good")) { i++; }
                    else if (slave.Equals("Error")) { error = true; }
                    else if (slave.Equals("Network Issue"))
                    {
                        // "Network Issue" reports the IO error text, or "Connecting.." when the IO
                        // error is empty.
                        string err = server.IOError[ch];
                        if (err == null) { err = "Connecting.."; }
                        local.errors[local.errorCount] = err;
                        local.errorIndexes[local.errorCount] = i;
                        local.errorOrigin[local.errorCount] = server.ip;
                        local.errorCount++;
                        i++;
                    }
                    else
                    {
                        //unknown slave status
                        local.errors[local.errorCount] = slave;
                        local.errorIndexes[local.errorCount] = i;
                        local.errorOrigin[local.errorCount] = server.ip;
                        local.errorCount += 1;
                        i++;
                    }
                    if (error)
                    {
                        error = false;
                        string cherr;
                        // Chooses the error text in order: IO error, then SQL error, then a fixed
                        // message. Only the SQL-error case sets server.isError, and
                        // autoResolveErrors acts on nothing else.
                        if (server.IOError[ch] != null)
                        {
                            cherr = server.IOError[ch];
                        }
                        else
                        {
                            if (server.SQLError[ch] != null)
                            {
                                cherr = server.SQLError[ch];
                                server.isError = true;
                            }
                            else
                            {
                                cherr = "Replication Thread is not Running";
                            }
                        }
                        local.errors[local.errorCount] = cherr;
                        local.errorIndexes[local.errorCount] = i;
                        local.errorOrigin[local.errorCount] = server.ip;
                        local.errorCount++;
                        i++;
                    }
                    ch++;
                }
            }
            // Records when errors were seen. generateAlerts measures its delay from
            // local.firstError.
            local.setErrorTime();
        }

        public static void parseServerXML(string s) //DOM Server.Xml File Searching
        {
            try
            {
                DataStore.WriteLog("Attempting to load server xml");
                // Loads Tomcat's server.xml. Any missing attribute, unparsable port or unexpected
                // URL shape throws, and the catch at the end logs it. Values assigned before the
                // failure stay set.
                var xdoc = XDocument.Load(s);
                var resName = xdoc.Descendants("GlobalNamingResources").Select(Env => new
                {
                    Environments = Env.Descendants("Environment"),
                    Resources = Env.Descendants("Resource")
                });
                // The first port attribute of a Connector inside the Service named SSO becomes the
                // ping port, and later matches are ignored.
                foreach(var sso in ((IEnumerable<object>)xdoc.XPathEvaluate("//Service[@name='SSO']/Connector/@port")).Cast<XAttribute>())
                {
                    dualShield_PingPort = int.Parse(sso.Value);
                    break;
                }

                foreach (var r in resName)
                {
                    foreach (var Environment in r.Environments)
                    {
                        if (Environment.Attribute("name").Value == "dual/domain")
                        {
                            currentFQDN = Environment.Attribute("value").Value;
                            local.fqdn = currentFQDN;
                        }
                        if (Environment.Attribute("name").Value == "dual/modules/dir")
                        {
                            // Keeps only the text before the first '/', e.g. "x/modules" gives
                            // "x".
                            currentInstallDir = Environment.Attribute("value").Value.Split('/')[0];
                        }
                    }

                    foreach (var Resources in r.Resources)
                    {
                        if (Resources.Attribute("name").Value.Contains("jdbc/DasDS"))
                        {
                            if (Resources.Attribute("driverClassName").Value.Contains("mysql"))
                            {
                                string res = Resources.Attribute("url").Value.Replace("jdbc:mysql://", "");
                                string[] parse = res.Split(':');
                                currentDBLoc = parse[0];
                                db_Name = parse[1].Split('?')[0].Split('/')[1];
                                // Credentials from server.xml are used only when none came from
                                // stored configuration. db_RootUser is always overwritten from the
                                // XML.
                                if (!read_Config)
                                {
                                    db_Username = Resources.Attribute("username").Value;
                                    db_RootUser = db_Username;
                                    db_Password = Resources.Attribute("password").Value;
                                }
                                db_RootUser = Resources.Attribute("username").Value;
                                // For version numbers above 594, the stored password is decrypted,
                                // and the raw value is used if decryption throws. With stored
                                // configuration, or older versions, db_RootPass is the raw
                                // attribute and db_Password is not changed here.
                                if (!read_Config && dualshield_Version > 594)
                                {
                                    try
                                    {
                                        db_RootPass = DataStore.decryptString(Resources.Attribute("password").Value, "<CONFIG_DECRYPTION_KEY>");
                                    }
                                    catch
                                    {
                                        db_RootPass = Resources.Attribute("password").Value;
                                    }
                                    db_Password = db_RootPass;
                                }
                                else
                                {
                                    db_RootPass = Resources.Attribute("password").Value;
                                }
                            }

                        }
                    }
                }

                // Fallback when server.xml lacked the install directory or FQDN.
                // das-application.groovy is found under config beside the Tomcat folder, whose
                // path comes from s with "tomcat\conf\server.xml" removed.
                if (string.IsNullOrWhiteSpace(currentInstallDir) || string.IsNullOrWhiteSpace(currentFQDN))
                {
                    // You don't have between 5.9.2 and 5.9.5? Parse das-application.groovy
                    string das = s.Replace("tomcat\\conf\\server.xml", "") + "config\\das-application.groovy"; //get das-application.groovy path from server.xml path
                    DataStore.WriteLog("Das file located at: " + das);
                    string[] dasfile = File.ReadAllLines(das);
                    // Takes the text after the first '=' on the server.fqdn line, with double
                    // quotes removed. A missing key makes FirstOrDefault return null, and the call
                    // throws into the catch below.
                    string tFQDN = dasfile.Where(x => x.Contains("server.fqdn")).FirstOrDefault().Split('=')[1].Replace("\"", "").Trim();
                    // Removes single quotes, collapses escaped backslashes and drops "/config",
                    // e.g. 'C:\\app/config' gives C:\app.
                    currentInstallDir = dasfile.Where(x => x.Contains("dual.config.directory")).FirstOrDefault().Split('=')[1].Replace("'", "").Trim().Replace(@"\\", @"\").Replace("/config", "");  // 5.9.5 Das-Application.Groovy implements '<InstallDir>/config/'
                    currentFQDN = tFQDN;
                    local.fqdn = currentFQDN;
                }
                DataStore.WriteLog("Parsed Server XML: " + s);
            }
            catch (Exception e)
            {
                DataStore.WriteLog("Error occured whilst in parseServerXml method");
                DataStore.WriteLog(e.Message);
            }
        }

        /// <summary>
        /// Tries one connection per known node with the given credentials, stopping at the first
        /// null slot. It returns HTML fragments: a success line per node, or the exception text on
        /// failure. With no nodes, e.g. a standalone server whose slots are all null, it returns
        /// the fallback message. The result always ends in &lt;br&gt;.
        /// </summary>
        public static string checkConnectionToServers(string username, string password)
        {
            string result = "";
            foreach (var server in servers)
            {
                if (server == null) { break; }
                string constr = string.Format("server={0};" +
                    "database=mysql;" +
                    "uid='{1}';" +
                    "pwd='{2}';" +
                    "ConnectionTimeout={3};",
                    server.ip,
                    username.Replace("'", "''"),
                    password.Replace("'", "''"),
                    local.connectionTimeout
                    );
                try
                {
                    using (MySqlConnection conn = new MySqlConnection(constr))
                    {
                        conn.Open();
                        result += "<div class=\"m--font-success\">Connection to " + server.ip + " Successful for User: " + username + "</div>";
                        conn.Close();
                    }

                }
                catch (Exception ex)
                {
                    DataStore.WriteLog(ex.Message);
                    result += "<div class=\"m--font-danger\">" + ex.Message + " </div>";
                }
            }
            if (string.IsNullOrWhiteSpace(result))
            {
                result = "<div class=\"m--font-danger\">Replication has not been setup</div>";
            }
            return result + "<br>";
        }
        /// <summary>
        /// Checks the preconditions for configuring replication in order. The application service
        /// must be stopped, MySQL must be running, the local credentials must open a connection,
        /// and local.ip must be set. The first failing check sets r.result false and an r.error
        /// message and returns. Exceptions put their message in r.error.
        /// </summary>
        public static void checkServerConfig(ref ReplicationConfigResult r)
        {
            try
            {
                service_MySQL.Refresh();
                service_DualShield.Refresh();
                if (service_DualShield.Status != ServiceControllerStatus.Stopped)
                {
                    r.result = false;
                    r.error = "DualShield is running, Please stop the service and retry";
                    return;
                }
                if (service_MySQL.Status != ServiceControllerStatus.Running)
                {
                    r.result = false;
                    r.error = "MySQL is not running";
                    return;
                }
                string constr = "server=127.0.0.1;" +
                                    "database=mysql;" +
                                    "uid='" + db_Username.Replace("'", "''") + "';" +
                                    "pwd='" + db_Password.Replace("'", "''") + "';";
                // The connection is opened only to prove the credentials work and is then closed.
                DbConnection conn = new MySqlConnection(constr);
                conn.Open();
                conn.Close();
                if (local.ip == null)
                {
                    r.result = false;
                    r.error = "Server IP is not set, please check " + AppDomain.CurrentDomain.BaseDirectory + @"\cfg.xml has it's local-ip value set to the local ipv4 address and re-start DualShield Assistant.";
                    return;
                }
                r.result = true;

            }
            catch (Exception ex)
            {
                r.result = false;
                r.error = ex.Message;
            }
        }

        /// <summary>
        /// Changes the host of every mysql.user row for db_Username to '%', letting that account
        /// connect from any host. checkServer and the skip methods connect to nodes by IP with
        /// these credentials. IGNORE skips rows whose new host and user key already exists.
        /// Failures are only logged.
        /// </summary>
        public static void grantRootAccess()
        {
            try
            {
                string constr = "server=127.0.0.1;" +
                                    "database=mysql;" +
                                     "uid='" + db_Username.Replace("'", "''") + "';" +
                                    "pwd='" + db_Password.Replace("'", "''") + "';";
                using (MySqlConnection conn = new MySqlConnection(constr))
                {
                    conn.Open();
                    MySqlCommand cmd = new MySqlCommand("use mysql;UPDATE IGNORE user SET host='%' WHERE user=@user;" +
                        "flush privileges;", conn);
                    cmd.Parameters.AddWithValue("@user", db_Username);
                    MySqlDataReader rdr = cmd.ExecuteReader();
                    rdr.Close();
                    conn.Close();

                }
            }
            catch (Exception ex)
            {
                DataStore.WriteLog("Error Obtaining MySQL Root Access: " + ex.Message);
            }
        }

        /// <summary>
        /// Called from checkLocal on each tick that has errors. It sends only when alerts are
        /// enabled, a first error time is recorded, and at least Alert.triggerAlert minutes have
        /// passed since then in UTC. For example, a trigger of 15 with the first error 20 minutes
        /// ago sends.
        /// </summary>
        public static void generateAlerts()
        {
            if (Alert.isEnabled)
            {
                if (local.firstError != DateTime.MinValue)
                {
                    if ((DateTime.UtcNow - local.firstError).TotalMinutes >= Alert.triggerAlert)
                    {
                        Alert.sendAlertEmail();
                    }
                }
            }
        }

        /// <summary>
        /// iterate all local server DB objects and skip errors for 
        /// the DB  that are set in skipErrors
        /// </summary>
        public static void autoResolveErrors()
        {
            // Handles only the local node, and only after checkReplicationStatus has flagged an
            // SQL error. For each channel with an error number, the first skipErrors rule that
            // matches the number (or "*") and the table (or "*") causes a skip. At most one error
            // is skipped per call, because the method returns after the first successful skip.
            foreach (var server in servers)
            {
                if (server == null) { continue; }
                if (local.ip != server.ip) { continue; } //we're only allowed to resolve local replication errors
                if (!server.isError) { continue; }
                int ch = 0;
                foreach (var sqlErrno in server.SQLErrno)
                {
                    if (sqlErrno == null) { ch++; continue; }
                    bool doSkip = false;
                    foreach (var error in skipErrors)
                    {
                        if (error.id.Equals(sqlErrno) || error.id.Trim() == "*")
                        {
                            // The || short-circuits, so the table name is extracted from the error
                            // text only when the rule names a specific table. The comparison
                            // ignores case.
                            if (error.tn.Trim() == "*" || getTableFromSqlError(server.SQLError[ch]).ToLower() == error.tn.Trim().ToLower())
                            {
                                doSkip = true;
                                break;
                            }
                        }
                    }
                    if (doSkip)
                    {
                        //we're going to skip this error
                        string constr = "server=" + server.ip + ";" +
                        "database=mysql;" +
                        "uid='" + db_Username.Replace("'", "''") + "';" +
                        "pwd='" + db_Password.Replace("'", "''") + "';";
                        DataStore.WriteLog("Detected Error on Channel: " + server.SQLChannelError[ch] + " - "  + server.SQLError[ch] + " :: Attempting to Skip...");
                        MySqlConnection conn = new MySqlConnection(constr);
                        try
                        {
                            conn.Open();
                            // A null channel name becomes "", which MySQL treats as the default
                            // channel. The name is escaped before it is placed inside double
                            // quotes.
                            string channelName = MySqlHelper.EscapeString(server.SQLChannelError[ch] ?? "");
                            // Stops the channel, skips one event with the global skip counter and
                            // restarts the channel, all in one multi-statement command.
                            MySqlCommand cmd2 = new MySqlCommand("STOP SLAVE FOR CHANNEL \"" + channelName + "\";" +
                                "SET GLOBAL sql_slave_skip_counter = 1; " +
                                "start slave for channel \"" + channelName + "\";", conn);
                            MySqlDataReader rdr2 = cmd2.ExecuteReader();
                            DataStore.WriteLog("Skipped Error on " + server.ip + " - Error Code: " + sqlErrno + " For Channel: " + server.SQLChannelError[ch]);
                            conn.Close();
                            server.overrideReset();
                        }
                        catch (Exception ex)
                        {
                            conn.Close();
                            DataStore.WriteLog("Error Auto-Resolving MySQL Error on " + server.ip + ": " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                            // A failed skip moves on to the next channel instead of giving up on
                            // the node.
                            ch++;
                            continue;
                        }
                        return;
                    }
                    ch++;
                }
                // Reached only when no channel's error matched a rule or every skip attempt
                // failed. The flag is cleared until checkReplicationStatus sees an SQL error
                // again.
                server.isError = false;
            }
        }

        private static string getTableFromSqlError(string sqlError)
        {
            string table = "";
            // Takes the text after the first "table" plus one more character, up to ';' or the
            // end, and then keeps the part after the first '.'. Example: "event on table db.users;
            // Error_code: 1032" gives "db.users", which becomes "users". Text without a '.' makes
            // [1] throw.
            int startIndex = sqlError.IndexOf("table");
            if (startIndex != -1)
            {
                for (int i = (startIndex + "table".Length + 1); i <= sqlError.Length - 1; i++)
                {
                    if (sqlError[i] == ';') break;
                    table += sqlError[i];
                }
            }
            if (table != "")
            {
                table = table.Split('.')[1];
            }
            return table;
        }

        /// <summary>
        /// Skips one event on every channel of the given node whose SQL thread has stopped. Any
        /// failure is logged and not thrown.
        /// </summary>
        public static void skipError(string serverIpRequiringErrorSkip)
        {
            try
            {
                getChannelsWithErrors(serverIpRequiringErrorSkip, out var channelsWithErrors);
                skipErrorsInChannels(serverIpRequiringErrorSkip, channelsWithErrors, 1);
            }
            catch (Exception ex)
            {
                DataStore.WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Repeats skips of up to 10000 events per stopped channel, pausing 400 ms between rounds,
        /// until no channel reports a stopped SQL thread. The first exception ends the loop.
        /// local.currentlySkipping is true only while this runs, and it is cleared after either
        /// outcome.
        /// </summary>
        public static void skipAllErrors(string serverIpRequiringErrorSkip)
        {
            local.currentlySkipping = true;
            try
            {
                while (getChannelsWithErrors(serverIpRequiringErrorSkip, out var channelsWithErrors))
                {
                    skipErrorsInChannels(serverIpRequiringErrorSkip, channelsWithErrors, 10000);

                    System.Threading.Thread.Sleep(400);
                }
            }
            catch (Exception ex)
            {
                DataStore.WriteLog(ex.Message);
            }

            local.currentlySkipping = false;
        }
        /// <summary>
        /// returns a list of channel names with out of sync errors
        /// </summary>
        /// <param name="serverIp"></param>
        /// <param name="channelsWithErrors"></param>
        /// <returns>true if at least 1 channel is out of sync</returns>
        private static bool getChannelsWithErrors(string serverIp, out List<string> channelsWithErrors)
        {
            // Scans SHOW SLAVE STATUS on the given node. When the IO thread reports No, the column
            // scan breaks before reaching Slave_SQL_Running and Channel_Name, so such channels are
            // never listed. If the result has no Channel_Name column, a stopped channel is listed
            // as "". Failures are logged and thrown again as ApplicationException with the node's
            // address.
            try
            {
                bool isOutOfSync = false;
                channelsWithErrors = new List<string>();
                string connectionString = "server=" + serverIp + ";" +
                                          "database=mysql;" +
                                          "uid='" + db_Username.Replace("'", "''") + "';" +
                                          "pwd='" + db_Password.Replace("'", "''") + "';";
                using (var sqlConnection = new MySqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    var writingCommand = new MySqlCommand("show slave status;", sqlConnection);
                    var writingReader = writingCommand.ExecuteReader();

                    while (writingReader.Read())
                    {
                        string channelName = "";
                        var schemaTable = writingReader.GetSchemaTable();
                        bool inSync = true;

                        for (int i = 0; i < writingReader.FieldCount; i++)
                        {
                            string val = writingReader[i].ToString();
                            string def = (string)schemaTable.Select()[i]["ColumnName"];
                            if (def.Equals("Slave_IO_Running") && val.ToLower().Contains("no"))
                            {
                                //IO is not running
                                break;
                            }
                            else if (def.Equals("Slave_SQL_Running") && val.ToLower().Contains("no"))
                            {
                                inSync = false;
                                isOutOfSync = true;
                            }
                            else if (def.Equals("Channel_Name"))
                            {
                                channelName = val;
                            }
                        }
                        if (!inSync)
                        {
                            channelsWithErrors.Add(channelName);
                        }
                    }
                    writingReader.Close();
                    sqlConnection.Close();
                }
                return isOutOfSync;
            }
            catch (Exception ex)
            {
                DataStore.WriteLog(ex.Message);
                throw new ApplicationException("Error getting channel error info for " + serverIp + ": " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
            }
        }
        /// <param name="serverIp"></param>
        /// <param name="channelsWithErrors"></param>
        /// <param name="numberToSkip">1 = skip 1 error,  10000 = skip 10000 errors</param>
        private static void skipErrorsInChannels(string serverIp, List<string> channelsWithErrors, int numberToSkip)
        {
            // Uses one connection for all channels. For each channel it stops it, sets the global
            // skip counter to numberToSkip and starts it again. Any failure is logged and thrown
            // again, which ends skipAllErrors' loop.
            try
            {
                string connectionString = "server=" + serverIp + ";" +
                                                  "database=mysql;" +
                                                  "uid='" + db_Username.Replace("'", "''") + "';" +
                                                  "pwd='" + db_Password.Replace("'", "''") + "';";
                using (var sqlConnection = new MySqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    foreach (string channel in channelsWithErrors)
                    {
                        string channelName = MySqlHelper.EscapeString(channel ?? "");
                        var writingSkipCommand = new MySqlCommand("STOP SLAVE FOR CHANNEL \"" + channelName + "\"; " +
                        "SET GLOBAL SQL_SLAVE_SKIP_COUNTER=" + numberToSkip + "; " +
                        "START SLAVE FOR CHANNEL \"" + channelName + "\";", sqlConnection);
                        var writingSkipReader = writingSkipCommand.ExecuteReader();
                        writingSkipReader.Close();
                    }
                    sqlConnection.Close();
                }
            }
            catch (Exception ex)
            {
                DataStore.WriteLog(ex.Message);
                throw new ApplicationException("Error Skipping all errors on " + serverIp + ": " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
            }
        }
    }
}
