/*
 * Calls each route of the running service on the shared two-node cluster and checks its replies,
 * the files it saves and the state of MySQL. Every test in the collection uses the same fixture,
 * so a test that changes shared state (the skip list, SMTP settings, the backup schedule,
 * mysqldump) puts it back in a finally block. Tests that break replication wait for it to run
 * again before they end. Results that appear only after a while are awaited with Node.WaitFor
 * rather than asserted at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DSAssist.Tests
{
    /// <summary>
    /// xUnit creates one ClusterFixture for every class in the "cluster" collection and runs those
    /// tests one at a time, so the tests share its nodes in turn.
    /// </summary>
    [CollectionDefinition("cluster")]
    public class ClusterCollection : ICollectionFixture<ClusterFixture> { }

    /// <summary>The jobs as the running service serves them, on a node whose MySQL replicates from a second one.</summary>
    [Collection("cluster")]
    public class ClusterTests
    {
        readonly ClusterFixture cluster;
        readonly Node a;

        public ClusterTests(ClusterFixture cluster)
        {
            this.cluster = cluster;
            a = cluster.A;
        }

        /// <summary>An SMTP user is always given: Mono's SmtpClient refuses default credentials.</summary>
        static string Smtp(bool enabled, string server, int port, int triggerAlert) =>
            "{\"isEnabled\":" + (enabled ? "true" : "false") + ",\"server\":\"" + server + "\",\"port\":" + port + ",\"username\":\"alerts\"," +
            "\"password\":\"secret\",\"from\":\"ds@test.local\",\"to\":\"admin@test.local\",\"triggerAlert\":" + triggerAlert + ",\"minutesAlert\":60}";

        /// <summary>
        /// JSON body naming the local node, used by routes such as skipError, skipAllErrors, setIP
        /// and backupDbForRebuild.
        /// </summary>
        string Ip => "{\"Address\":\"" + cluster.LocalIp + "\"}";

        [Fact]
        public void StatusShowsBothServersAndABrokenChannelWithItsOrigin()
        {
            var status = cluster.Status();
            Assert.Equal("Running", (string)status["status"]);
            Assert.Equal("Running", (string)status["status_db"]);
            // 256 is the service's reported jvmms setting on node A.
            Assert.Equal(256, (int)status["jvmms"]);
            Assert.EndsWith(".local", (string)status["fqdn"]);
            Node.WaitFor(() => (bool)cluster.Status()["dualShieldFullyLoaded"], 10, "the server's ping to answer");
            // The list names the local server first, then the master B.
            Assert.Equal(new[] { cluster.LocalIp, cluster.B.Address }, status["serverIPList"].Select(s => (string)s));
            var cfg = File.ReadAllText(a.Bin + "/cfg.xml");
            Assert.Contains("<db_Username>dualshield</db_Username>", cfg);
            // The user name is saved in cfg.xml, but the database password is not stored there in
            // plain text.
            Assert.DoesNotContain(ClusterFixture.DbPassword, cfg);

            // errorOrigin and errors are parallel arrays: index 0 holds the node and the message
            // of the first broken channel.
            cluster.BreakReplication();
            Node.WaitFor(() => (int)cluster.Status()["errorCount"] > 0, 30, "the error to show");
            status = cluster.Status();
            Assert.Equal(cluster.LocalIp, (string)status["errorOrigin"][0]);
            Assert.Contains("Duplicate entry", (string)status["errors"][0]);
            cluster.Repair();
            Node.WaitFor(() => (int)cluster.Status()["errorCount"] == 0, 30, "the error to clear");
        }

        [Fact]
        public void ErrorInTheSkipListIsSkippedOnTheLocalNode()
        {
            // Error 1062 on the users table is put in the skip list, which is exactly the error
            // BreakReplication causes. The list is emptied in finally, so later breaks in other
            // tests are not skipped.
            a.Post("post/skipErrors", "[{\"id\":\"1062\",\"desc\":\"Duplicate entry\",\"tn\":\"users\"}]");
            try
            {
                cluster.BreakReplication();
                Node.WaitFor(() => a.Log.Contains("Skipped Error on " + cluster.LocalIp + " - Error Code: 1062"), 30, "the error to be skipped");
                Node.WaitFor(() => cluster.SlaveRunning(), 30, "replication to run again");
            }
            finally { a.Post("post/skipErrors", "[]"); }
        }

        [Fact]
        public void LastingErrorSendsTheAlertMail()
        {
            // The DebuggingServer prints each mail it receives to standard output; -u unbuffers
            // Python's output, so lines reach the handler as soon as they are printed.
            var sink = Process.Start(new ProcessStartInfo("python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:2525")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            var mail = new StringBuilder();
            // OutputDataReceived runs on another thread, so every use of mail locks it.
            sink.OutputDataReceived += (s, e) => { lock (mail) mail.AppendLine(e.Data); };
            sink.BeginOutputReadLine();
            try
            {
                // The service's first run: no cfg.xml, so no skip list saved yet.
                a.StopService();
                File.Delete(a.Bin + "/cfg.xml");
                cluster.StartService();
                // triggerAlert 0 lets the first error send the mail.
                a.Post("post/smtp", Smtp(true, "127.0.0.1", 2525, 0));
                cluster.BreakReplication();
                Node.WaitFor(() => { lock (mail) return mail.ToString().Contains("Database Errors Detected on " + cluster.LocalIp); }, 60, "the alert mail");
                lock (mail) Assert.Contains("Duplicate entry", mail.ToString());
            }
            finally
            {
                // SMTP is switched off and replication repaired in any case, because the broken
                // channel and the settings would carry into later tests.
                a.Post("post/smtp", Smtp(false, "", 25, 1));
                sink.Kill();
                cluster.Repair();
            }
        }

        [Fact]
        public void SkipErrorAndSkipAllErrorsRestartTheChannel()
        {
            // One break is cleared with skipError. Then two conflicting rows are written, and
            // skipAllErrors must skip both; the wait also needs currentlySkipping to be false, so
            // the skipping has finished.
            cluster.BreakReplication();
            a.Post("post/skipError", Ip);
            Node.WaitFor(() => cluster.SlaveRunning(), 30, "one error to be skipped");

            cluster.BreakReplication();
            cluster.BreakReplication();
            a.Post("post/skipAllErrors", Ip);
            Node.WaitFor(() => cluster.SlaveRunning() && !(bool)cluster.Status()["currentlySkipping"], 30, "all errors to be skipped");
        }

        [Fact]
        public void SettingsAreSavedAndSurviveARestart()
        {
            // One correct check must report both servers, while a wrong password gets MySQL's
            // Access denied.
            var good = a.Post("post/checkConnection", "{\"user\":\"dualshield\",\"password\":\"" + ClusterFixture.DbPassword + "\"}");
            Assert.Contains("Connection to " + cluster.LocalIp + " Successful", good);
            Assert.Contains("Connection to " + cluster.B.Address + " Successful", good);
            Assert.Contains("Access denied", a.Post("post/checkConnection", "{\"user\":\"dualshield\",\"password\":\"wrong\"}"));

            a.Post("post/credentials", "{\"user\":\"dualshield\",\"password\":\"" + ClusterFixture.DbPassword + "\",\"connectionTimeout\":5}");
            a.Post("post/skipErrors", "[{\"id\":\"1032\",\"desc\":\"Row not found\",\"tn\":\"*\"}]");
            a.Post("post/smtp", Smtp(false, "mail.test.local", 587, 5));
            // setIP answers with the chosen address as a JSON string.
            Assert.Equal("\"" + cluster.LocalIp + "\"", a.Post("post/setIP", Ip));
            try
            {
                // The restart reloads every setting from cfg.xml, so each value read back below
                // proves it was saved. The SMTP password "secret" must not appear in the file.
                a.StopService();
                cluster.StartService();
                var settings = JObject.Parse(a.Get("get/settings"));
                Assert.Equal("dualshield", (string)settings["dbuser"]);
                Assert.Equal(5, (int)settings["connectionTimeout"]);
                Assert.Equal("1032", (string)settings["skipErrors"][0]["id"]);
                Assert.Equal("mail.test.local", (string)settings["smtp"]["server"]);
                Assert.Equal(587, (int)settings["smtp"]["port"]);
                Assert.Equal("alerts", (string)settings["smtp"]["username"]);
                Assert.Equal(5, (int)settings["smtp"]["triggerAlert"]);
                Assert.DoesNotContain("secret", File.ReadAllText(a.Bin + "/cfg.xml"));
            }
            finally
            {
                // The skip list and SMTP are reset even if an assertion failed.
                a.Post("post/skipErrors", "[]");
                a.Post("post/smtp", Smtp(false, "", 25, 1));
            }
        }

        /// <summary>
        /// The folder is deleted and made again, so files from earlier runs are not counted; Single
        /// at 788 would throw if an old dump remained.
        /// </summary>
        static string NewFolder(string name)
        {
            var dir = "/tmp/dsassist-test/backups-" + name;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The backup section of the operation status holds BackupStatus, the field these tests
        /// wait on.
        /// </summary>
        JObject Backup() => (JObject)JObject.Parse(a.Get("get/operationStatus"))["backup"];

        [Fact]
        public void BackupNowAndScheduledBackupWriteDumpsOfTheDatabase()
        {
            var now = NewFolder("now");
            // ExcludeLogAndHistory true leaves the log table out of the dump; the scheduled run at
            // 793 sets it to false, and its dump must include the table.
            a.Post("post/backupNow", "{\"BackupLocation\":\"" + now + "\",\"ExcludeLogAndHistory\":true}");
            Node.WaitFor(() => (string)Backup()["BackupStatus"] == "Finished backup", 60, "the backup");
            var dump = File.ReadAllText(Directory.GetFiles(now, "DualShield_Backup_*.sql").Single());
            Assert.Contains("CREATE TABLE `users`", dump);
            Assert.DoesNotContain("CREATE TABLE `log`", dump);

            var scheduled = NewFolder("scheduled");
            // Cron "* * * * *" fires every minute, so one scheduled dump should appear within the
            // 90 the wait allows.
            a.Post("post/backupSettings", "{\"Enabled\":true,\"Cron\":\"* * * * *\",\"BackupLocation\":\"" + scheduled + "\",\"ExcludeLogAndHistory\":false," +
                                          "\"CleanupBackupFiles\":false,\"NumberOfBackupFiles\":10}");
            try
            {
                Node.WaitFor(() => Directory.GetFiles(scheduled, "DualShield_Backup_*.sql").Length == 1 && (string)Backup()["BackupStatus"] == "Finished backup",
                    90, "the scheduled backup");
                Assert.Contains("CREATE TABLE `log`", File.ReadAllText(Directory.GetFiles(scheduled).Single()));
            }
            finally { a.Post("post/backupSettings", "{\"Enabled\":false,\"Cron\":\"* * * * *\",\"BackupLocation\":\"" + scheduled + "\",\"NumberOfBackupFiles\":10}"); }
        }

        [Fact]
        public void BackupSettingsRefuseBadLocationsAndCounts()
        {
            var dir = NewFolder("refused");
            // Each case is a location, a count of files to keep and the refusal expected: a blank
            // location, a folder that does not exist, and a count of zero.
            var cases = new[]
            {
                Tuple.Create("", 10, "Backup location cannot be blank!"),
                Tuple.Create(dir + "/missing", 10, "Backup location does not exist!"),
                Tuple.Create(dir, 0, "At least one backup file must be retained!")
            };
            foreach (var c in cases)
            {
                var reply = a.PostResponse("post/backupSettings", "{\"Enabled\":true,\"Cron\":\"* * * * *\",\"BackupLocation\":\"" + c.Item1 + "\",\"NumberOfBackupFiles\":" + c.Item2 + "}");
                Assert.Equal(400, (int)reply.StatusCode);
                // The refusal comes back as status 400, with the message as a JSON string.
                Assert.Equal("\"" + c.Item3 + "\"", reply.Content.ReadAsStringAsync().Result);
            }
            // None of the refused settings may have been saved, so the backup stays disabled.
            Assert.False((bool)JObject.Parse(a.Get("get/settings"))["backup"]["Enabled"]);

            // backupNow does not refuse in its reply; its error shows up later in BackupStatus.
            a.Post("post/backupNow", "{\"BackupLocation\":\"" + dir + "/missing\"}");
            Node.WaitFor(() => (string)Backup()["BackupStatus"] == "Error: Backup location does not exist!", 10, "the refusal");
        }

        [Fact]
        public void ScheduleGivesTheCronsNextRunAndCleanupKeepsTheNewestFiles()
        {
            var dir = NewFolder("cleanup");
            // The file names carry timestamps in the form yyyyMMddHHmmss, from 2020 to 2023.
            foreach (var stamp in new[] { "20200101000000", "20210101000000", "20220101000000", "20230101000000" })
                File.WriteAllText(dir + "/DualShield_Backup_" + stamp + ".sql", "--");
            var reply = JObject.Parse(a.Post("post/backupSettings", "{\"Enabled\":true,\"Cron\":\"0 3 1 1 *\",\"BackupLocation\":\"" + dir + "\"," +
                                                                    "\"CleanupBackupFiles\":true,\"NumberOfBackupFiles\":2}"));
            try
            {
                // Cron "0 3 1 1 *" means 03:00 on 1 January, so a run during year Y expects 1
                // January of Y+1 at 03:00, computed from the UTC year.
                var next = (DateTime)reply["NextBackup"];
                Assert.Equal(new DateTime(DateTime.UtcNow.Year + 1, 1, 1, 3, 0, 0), next);
                // NumberOfBackupFiles 2 with cleanup on leaves the two newest names, 2022 and
                // 2023, and deletes 2020 and 2021.
                Node.WaitFor(() => Directory.GetFiles(dir).Length == 2, 10, "the clean-up");
                Assert.Equal(new[] { "DualShield_Backup_20220101000000.sql", "DualShield_Backup_20230101000000.sql" },
                    Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally { a.Post("post/backupSettings", "{\"Enabled\":false,\"Cron\":\"0 3 1 1 *\",\"BackupLocation\":\"" + dir + "\",\"NumberOfBackupFiles\":10}"); }
        }

        [Fact]
        public void ServicesStopAndStartThroughTheirRoutes()
        {
            // Each route answers with the resulting state as a JSON string; toggleDs flips the
            // state twice and ends as it began.
            Assert.Equal("\"Stopped\"", a.Post("post/stopDs", ""));
            Node.WaitFor(() => { var status = cluster.Status(); return (string)status["status"] == "Stopped" && !(bool)status["dualShieldFullyLoaded"]; },
                10, "the status to show DualShield stopped");
            Assert.Equal("\"Running\"", a.Post("post/startDs", ""));
            Assert.Equal("\"Stopped\"", a.Post("post/toggleDs", ""));
            Assert.Equal("\"Running\"", a.Post("post/toggleDs", ""));
            Node.WaitFor(() => (string)cluster.Status()["status"] == "Running", 10, "the status to show DualShield running");

            Assert.Equal("\"Stopped\"", a.Post("post/toggleMySql", ""));
            Node.WaitFor(() => (string)cluster.Status()["status_db"] == "Stopped", 10, "the status to show MySQL stopped");
            Assert.Equal("\"Running\"", a.Post("post/toggleMySql", ""));
            // After MySQL restarts, the replica thread must be running too, since the next tests
            // need replication.
            Node.WaitFor(() => (string)cluster.Status()["status_db"] == "Running" && cluster.SlaveRunning(), 30, "MySQL to run again");
        }

        [Fact]
        public void RebuildBackupThatFailsLeavesTheDatabaseWritable()
        {
            // mysqldump.exe is replaced by a script that exits with 2, so the backup for the
            // rebuild fails. The original text is written back in finally.
            var dump = a.Install + "/mysql/bin/mysqldump.exe";
            var tool = File.ReadAllText(dump);
            File.WriteAllText(dump, "#!/bin/sh\nexit 2\n");
            try
            {
                a.Post("post/backupDbForRebuild", Ip);
                Node.WaitFor(() => a.Log.Contains("Error occured whilst creating backup for replication rebuild"), 30, "the backup to fail");
            }
            finally { File.WriteAllText(dump, tool); }
            // lock_wait_timeout 5 makes the insert fail after five seconds if the failed backup
            // still left a lock held, instead of blocking; a successful insert shows the database
            // can still be written.
            a.Sql("SET SESSION lock_wait_timeout = 5; INSERT INTO users (id, name) VALUES (999, 'after a failed dump');");
        }

        [Fact]
        public void DebugReportDescribesTheNode()
        {
            string report = null;
            // A test before may have restarted MySQL: the servers are then found again first.
            Node.WaitFor(() => (report = JToken.Parse(a.Get("get/debugReport")).ToString()).Contains("No. Servers: 2"), 10, "the servers to be found");
            Assert.Contains("Database Name: dualshield", report);
            Assert.Contains("No. Servers: 2", report);
            Assert.Contains("Service Name: MySQL(Dual)", report);
        }
    }
}
