/*
 * Calls the service's own classes directly in the test process: replication status checks, server
 * reset, server.xml and cfg.xml handling, alert mail, the packet-based file transfer on port 8098
 * and the das.ini rewrite. They share static state in LocalMonitor, Alert and DataStore, so each
 * test sets the fields it relies on, and some put them back afterwards. The two transfer tests
 * build packets with Packet and send them through Exchange, which checks the hash on each reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace DSAssist.Tests
{
    /// <summary>The rules that the monitoring and settings jobs rest on, run in this process.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Fills channel statuses from index 0; the later slots keep whatever the constructor gave
        /// them.
        /// </summary>
        static MySQLServer Server(string ip, params string[] statuses)
        {
            var server = new MySQLServer(ip);
            statuses.CopyTo(server.slaveStatus, 0);
            return server;
        }

        [Fact]
        public void ReplicationStatusListsEachChannelErrorWithItsOrigin()
        {
            // Traced in order: channel 1's SQL error text is listed as is, Network Issue becomes
            // "Connecting..", and Unable to connect is listed as is. On the second server, the IO
            // error text is listed, and an Error with no text becomes "Replication Thread is not
            // Running". That makes five, each tagged with its server's address.
            var first = Server("10.0.0.1", "Good", "Error", "Network Issue", "Unable to connect");
            first.SQLError[1] = "Duplicate entry";
            var second = Server("10.0.0.2", "Error", "Error");
            second.IOError[0] = "Lost connection to master";
            // The null entry must be skipped without failing the check.
            LocalMonitor.servers = new[] { first, second, null };

            LocalMonitor.checkReplicationStatus();

            var local = LocalMonitor.local;
            Assert.Equal(5, local.errorCount);
            Assert.Equal(new[] { "Duplicate entry", "Connecting..", "Unable to connect", "Lost connection to master", "Replication Thread is not Running" },
                local.errors.Take(5));
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.1", "10.0.0.1", "10.0.0.2", "10.0.0.2" }, local.errorOrigin.Take(5));
            Assert.True(first.isError);
            Assert.False(second.isError);
            // The first error time is set while errors exist and goes back to MinValue on a check
            // that finds none.
            Assert.NotEqual(DateTime.MinValue, local.firstError);

            LocalMonitor.servers = new[] { Server("10.0.0.1", "Good") };
            LocalMonitor.checkReplicationStatus();
            Assert.Equal(0, LocalMonitor.local.errorCount);
            Assert.Equal(DateTime.MinValue, LocalMonitor.local.firstError);
        }

        [Fact]
        public void ResetKeepsStatusesWhileOneIsUnableOrFewServersAreWatched()
        {
            // The server count is static, so it is restored in finally for the other tests.
            var saved = LocalMonitor.servercount;
            try
            {
                LocalMonitor.servercount = 5;
                // With five servers watched, a server with an Unable to connect channel keeps its
                // statuses through reset, while its error text and flag are cleared.
                var unable = Server("10.0.0.1", "Good", "Unable to connect");
                unable.SQLError[0] = "x";
                unable.isError = true;
                unable.reset();
                Assert.Equal("Unable to connect", unable.slaveStatus[1]);
                Assert.Null(unable.SQLError[0]);
                Assert.False(unable.isError);

                var good = Server("10.0.0.1", "Good");
                // A server whose channels are all Good has its statuses cleared by the same reset.
                good.reset();
                Assert.Null(good.slaveStatus[0]);

                // With two servers watched, even the all-Good server keeps its statuses.
                LocalMonitor.servercount = 2;
                good = Server("10.0.0.1", "Good");
                good.reset();
                Assert.Equal("Good", good.slaveStatus[0]);

                // overrideReset clears the statuses that reset kept.
                unable.overrideReset();
                Assert.Null(unable.slaveStatus[1]);
            }
            finally { LocalMonitor.servercount = saved; }
        }

        [Fact]
        public void ServerXmlGivesTheDomainInstallFolderDatabaseAndPingPort()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<Server><GlobalNamingResources>" +
                "<Environment name=\"dual/domain\" value=\"ds.example.test\"/><Environment name=\"dual/modules/dir\" value=\"\\opt\\ds/modules\"/>" +
                "<Resource name=\"jdbc/DasDS\" driverClassName=\"com.mysql.jdbc.Driver\" url=\"jdbc:mysql://10.1.2.3:3306/dasdb?useUnicode=true\" username=\"dsuser\" password=\"dspass\"/>" +
                "</GlobalNamingResources><Service name=\"Other\"><Connector port=\"1\"/></Service><Service name=\"SSO\"><Connector port=\"8071\"/></Service></Server>");
            // With read_Config false, the database credentials come from the file.
            LocalMonitor.read_Config = false;
            LocalMonitor.parseServerXML(file);
            Assert.Equal("ds.example.test", LocalMonitor.local.fqdn);
            // The install folder is the modules folder without its trailing /modules, and the
            // backslashes stay as written.
            Assert.Equal("\\opt\\ds", LocalMonitor.currentInstallDir);
            // Host and database name are cut from the JDBC URL: the host before the port, and the
            // name between the slash and the ?.
            Assert.Equal("10.1.2.3", LocalMonitor.currentDBLoc);
            Assert.Equal("dasdb", LocalMonitor.db_Name);
            Assert.Equal("dsuser", LocalMonitor.db_Username);
            Assert.Equal("dspass", LocalMonitor.db_Password);
            // The ping port comes from the Connector of the Service named SSO, not from the first
            // Service.
            Assert.Equal(8071, LocalMonitor.dualShield_PingPort);

            // Credentials read from cfg.xml stand over the file's.
            LocalMonitor.read_Config = true;
            LocalMonitor.db_Username = "fromcfg";
            LocalMonitor.parseServerXML(file);
            Assert.Equal("fromcfg", LocalMonitor.db_Username);
            // The file's user is kept as the root user instead.
            Assert.Equal("dsuser", LocalMonitor.db_RootUser);
        }

        [Fact]
        public void CfgXmlKeepsTheSettingsWithPasswordsEncrypted()
        {
            LocalMonitor.local.ip = "10.9.8.76";
            LocalMonitor.db_Username = "dbuser";
            LocalMonitor.db_Password = "db-secret";
            LocalMonitor.local.connectionTimeout = 7;
            LocalMonitor.skipErrors = new[] { new MySQLError("1062", "Duplicate", "users"), null };
            Alert.isEnabled = true;
            Alert.configSMTP("mailer", "mail-secret", "smtp.test.local", 2525);
            Alert.to = "admin@test.local";
            DataStore.SaveAll();
            // The settings file is written into the test's base directory; the passwords must not
            // appear in it as plain text.
            var cfg = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\cfg.xml");
            Assert.DoesNotContain("db-secret", cfg);
            Assert.DoesNotContain("mail-secret", cfg);

            LocalMonitor.local.ip = null;
            LocalMonitor.db_Password = null;
            LocalMonitor.skipErrors = null;
            Alert.isEnabled = false;
            Alert.password = "";
            // Every field cleared above must come back from the file, and the null skip-error
            // entry is not saved.
            DataStore.readAll();

            Assert.True(LocalMonitor.read_Config);
            Assert.Equal("10.9.8.76", LocalMonitor.local.ip);
            Assert.Equal("db-secret", LocalMonitor.db_Password);
            Assert.Equal(7, LocalMonitor.local.connectionTimeout);
            Assert.Equal("users", LocalMonitor.skipErrors.Single().tn);
            Assert.True(Alert.isEnabled);
            Assert.Equal("mail-secret", Alert.password);
            Assert.Equal(2525, Alert.smtp.Port);

            // A blank database password is left out of the file and read back blank, with the other settings.
            LocalMonitor.db_Password = "";
            DataStore.SaveAll();
            DataStore.readAll();
            Assert.True(LocalMonitor.read_Config);
            Assert.Equal("", LocalMonitor.db_Password);
            Assert.Equal("users", LocalMonitor.skipErrors.Single().tn);
        }

        [Fact]
        public void AlertMailGoesOutOnceTheErrorsHaveLastedTheTrigger()
        {
            Alert.isEnabled = true;
            // Port 1 on the loopback address makes every send fail, and each failure logs "Failed
            // to Send Alert".
            Alert.configSMTP("mailer", "secret", "127.0.0.1", 1);
            Alert.triggerAlert = 90;
            // Clearing the last alert time keeps an earlier alert from holding this one back.
            Alert.lastAlert = DateTime.MinValue;
            // This check sets up one current error for generateAlerts to report.
            LocalMonitor.servers = new[] { Server("10.0.0.1", "Error") };
            LocalMonitor.checkReplicationStatus();
            var log = AppDomain.CurrentDomain.BaseDirectory + "log.txt";
            // Splitting on the phrase gives one more piece than its count, which is fine because
            // only the change is compared.
            Func<int> attempts = () => File.Exists(log) ? File.ReadAllText(log).Split(new[] { "Failed to Send Alert" }, StringSplitOptions.None).Length : 0;
            var before = attempts();

            // The trigger of 90 is in minutes, as the 80-minute and 91-minute cases show: after 80
            // minutes no mail is tried, after 91 one is.
            LocalMonitor.local.firstError = DateTime.UtcNow.AddMinutes(-80);
            LocalMonitor.generateAlerts();
            Assert.Equal(before, attempts());
            LocalMonitor.local.firstError = DateTime.UtcNow.AddMinutes(-91);
            LocalMonitor.generateAlerts();
            Assert.True(attempts() > before, "no alert mail was tried");
            // Turned off so that later tests do not try to send mail.
            Alert.isEnabled = false;
        }

        [Fact]
        public void SmtpUsesSslOnlyOnPort587()
        {
            Alert.configSMTP("mailer", "secret", "smtp.test.local", 587);
            Assert.True(Alert.smtp.EnableSsl);
            Assert.Equal("smtp.test.local", Alert.smtp.Host);
            // Port 587 turns SSL on and port 25 turns it off; an empty host leaves the earlier
            // host in place.
            Alert.configSMTP("mailer", "secret", "", 25);
            Assert.False(Alert.smtp.EnableSsl);
            Assert.Equal("smtp.test.local", Alert.smtp.Host);
        }
        /// <summary>A packet of both file transfers: size, packet size, position, length, total sent (64-bit), both hashes, data.</summary>
        static byte[] Packet(long fileSize, long position, byte[] data, bool corrupt = false)
        {
            // Offsets: file size (long) at 0, packet length (int) at 8, position (long) at 12,
            // data length (int) at 20, and end position (long) at 24. The header hash over bytes
            // 0–31 goes at 32, the data hash at 48, and the data from 64. For Packet(10, 5, five
            // bytes), the length is 69 and the end position is 10.
            var packet = new byte[64 + data.Length];
            BitConverter.GetBytes(fileSize).CopyTo(packet, 0);
            BitConverter.GetBytes(packet.Length).CopyTo(packet, 8);
            BitConverter.GetBytes(position).CopyTo(packet, 12);
            BitConverter.GetBytes(data.Length).CopyTo(packet, 20);
            BitConverter.GetBytes(position + data.Length).CopyTo(packet, 24);
            using (var md5 = MD5.Create())
            {
                md5.ComputeHash(packet, 0, 32).CopyTo(packet, 32);
                md5.ComputeHash(data).CopyTo(packet, 48);
            }
            data.CopyTo(packet, 64);
            // Flipping the first data byte after hashing makes the data hash disagree with the
            // data.
            if (corrupt) packet[64] ^= 0xff;
            return packet;
        }

        /// <summary>Sends a packet in two parts, as TCP may hand it on, and returns the reply's status and resend position.</summary>
        static Tuple<int, long> Exchange(Socket socket, byte[] packet)
        {
            // The first 40 bytes cut through the data hash, so the receiver has to wait for the
            // rest of the packet.
            socket.Send(packet, 40, SocketFlags.None);
            Thread.Sleep(100);
            socket.Send(packet, 40, packet.Length - 40, SocketFlags.None);
            var reply = new byte[256];
            socket.Receive(reply);
            using (var md5 = MD5.Create())
                Assert.Equal(md5.ComputeHash(reply, 0, 24), reply.Skip(24).Take(16).ToArray());
            // The status is the int at offset 20, and the resend position is the long at offset
            // 12.
            return Tuple.Create(BitConverter.ToInt32(reply, 20), BitConverter.ToInt64(reply, 12));
        }

        [Fact]
        public void FileTransferAsksAgainForACorruptOrMisorderedPacketAndKeepsTheGoodOnes()
        {
            var file = Path.GetTempFileName();
            var listener = new Thread(() => DataStore.listenFileThread(file));
            listener.Start();
            var first = new byte[] { 1, 2, 3, 4, 5 };
            var second = new byte[] { 6, 7, 8, 9, 10 };
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                Node.WaitFor(() => { try { socket.Connect("127.0.0.1", 8098); return true; } catch (SocketException) { return false; } }, 10, "the listener");
                // Traced: the corrupt first part is refused with 401, and the listener asks again
                // from 0. The second part sent early gets 123 with position 0. The good first part
                // is taken (0). Sending the first part again gets 123 with position 5, and the
                // second part then completes the 10 bytes.
                Assert.Equal(Tuple.Create(401, 0L), Exchange(socket, Packet(10, 0, first, corrupt: true)));
                Assert.Equal(Tuple.Create(123, 0L), Exchange(socket, Packet(10, 5, second)));
                Assert.Equal(0, Exchange(socket, Packet(10, 0, first)).Item1);
                Assert.Equal(Tuple.Create(123, 5L), Exchange(socket, Packet(10, 0, first)));
                Assert.Equal(0, Exchange(socket, Packet(10, 5, second)).Item1);
            }
            // The listener thread must end once the file is complete.
            Assert.True(listener.Join(10000));
            // The repeated first part was not written twice.
            Assert.Equal(first.Concat(second), File.ReadAllBytes(file));
        }

        [Fact]
        public void CloneTransferAsksAgainForBadPacketsAndVerifiesTheZipItGot()
        {
            var zip = new MemoryStream();
            using (var package = new Ionic.Zip.ZipFile())
            {
                package.AddEntry("das.ini", "[mysqld]");
                package.Save(zip);
            }
            // The package is split at 50 bytes so that it takes two packets.
            var first = zip.ToArray().Take(50).ToArray();
            var second = zip.ToArray().Skip(50).ToArray();
            long size = first.Length + second.Length;
            // startListen runs the listener on its own thread, which the test joins later.
            Assert.True(DataStore.startListen());
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                Node.WaitFor(() => { try { socket.Connect("127.0.0.1", 8098); return true; } catch (SocketException) { return false; } }, 10, "the listener");
                Assert.Equal(401, Exchange(socket, Packet(size, 0, first, corrupt: true)).Item1);
                Assert.Equal(Tuple.Create(123, 0L), Exchange(socket, Packet(size, 50, second)));
                Assert.Equal(0, Exchange(socket, Packet(size, 0, first)).Item1);
                Assert.Equal(Tuple.Create(123, 50L), Exchange(socket, Packet(size, 0, first)));
                Assert.Equal(0, Exchange(socket, Packet(size, 50, second)).Item1);
            }
            Assert.True(DataStore.listeningThread.Join(10000));
            // The received package is saved as DSPackage.zip in the base directory and then
            // checked as a zip.
            Assert.Equal(first.Concat(second), File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DSPackage.zip")));
            Assert.Equal("Zip File Verified", DataStore.cloneStatus);
        }

        [Fact]
        public void MySqlConfigGetsTheNodesReplicationSettingsInPlaceOfTheOldOnes()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dsassist-rule-das");
            Directory.CreateDirectory(dir + "/mysql");
            // The old server-id, log-bin and offset lines must be replaced, and the port line must
            // stay.
            File.WriteAllText(dir + "/mysql/das.ini", "[mysqld]\nport=3306\nserver-id = 7\nlog-bin = old.log\nauto-increment-offset = 7\n");
            LocalMonitor.path_DualShield = dir;
            LocalMonitor.db_Name = "dualshield";
            LocalMonitor.db_Username = "nobody";
            LocalMonitor.db_Password = "none";
            // Traced: with three addresses and server ID 2, the increment is 3 and the offset is
            // 2. The binary log is named after the host, and with both flags true, the common
            // errors are skipped and the log tables are left out of replication. Blank lines are
            // ignored when comparing.
            Replication.modifyMySQLConfig(2, new[] { "10.0.0.1", "10.0.0.2", "10.0.0.3" }, true, true);
            Assert.Equal(new[]
            {
                "[mysqld]", "port=3306", "server-id = 2", "replicate-same-server-id = 0", "auto-increment-increment = 3", "auto-increment-offset = 2",
                "replicate-do-db = dualshield", "log-bin = " + System.Net.Dns.GetHostName() + ".log", "binlog-do-db = dualshield",
                "relay-log-info-repository = TABLE", "master-info-repository = TABLE", "slave-skip-errors = 1032, 1062",
                "replicate-ignore-table = dualshield.log_field", "replicate-ignore-table = dualshield.log", "replicate-ignore-table = dualshield.history"
            }, File.ReadAllLines(dir + "/mysql/das.ini").Where(l => l != ""));
        }
    }
}
