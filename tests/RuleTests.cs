using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DSAssist.Tests
{
    /// <summary>The rules that the monitoring and settings jobs rest on, run in this process.</summary>
    public class RuleTests
    {
        static MySQLServer Server(string ip, params string[] statuses)
        {
            var server = new MySQLServer(ip);
            statuses.CopyTo(server.slaveStatus, 0);
            return server;
        }

        [Fact]
        public void ReplicationStatusListsEachChannelErrorWithItsOrigin()
        {
            var first = Server("10.0.0.1", "Good", "Error", "Network Issue", "Unable to connect");
            first.SQLError[1] = "Duplicate entry";
            var second = Server("10.0.0.2", "Error", "Error");
            second.IOError[0] = "Lost connection to master";
            LocalMonitor.servers = new[] { first, second, null };

            LocalMonitor.checkReplicationStatus();

            var local = LocalMonitor.local;
            Assert.Equal(5, local.errorCount);
            Assert.Equal(new[] { "Duplicate entry", "Connecting..", "Unable to connect", "Lost connection to master", "Replication Thread is not Running" },
                local.errors.Take(5));
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.1", "10.0.0.1", "10.0.0.2", "10.0.0.2" }, local.errorOrigin.Take(5));
            Assert.True(first.isError);
            Assert.False(second.isError);
            Assert.NotEqual(DateTime.MinValue, local.firstError);

            LocalMonitor.servers = new[] { Server("10.0.0.1", "Good") };
            LocalMonitor.checkReplicationStatus();
            Assert.Equal(0, LocalMonitor.local.errorCount);
            Assert.Equal(DateTime.MinValue, LocalMonitor.local.firstError);
        }

        [Fact]
        public void ResetKeepsStatusesWhileOneIsUnableOrFewServersAreWatched()
        {
            var saved = LocalMonitor.servercount;
            try
            {
                LocalMonitor.servercount = 5;
                var unable = Server("10.0.0.1", "Good", "Unable to connect");
                unable.SQLError[0] = "x";
                unable.isError = true;
                unable.reset();
                Assert.Equal("Unable to connect", unable.slaveStatus[1]);
                Assert.Null(unable.SQLError[0]);
                Assert.False(unable.isError);

                var good = Server("10.0.0.1", "Good");
                good.reset();
                Assert.Null(good.slaveStatus[0]);

                LocalMonitor.servercount = 2;
                good = Server("10.0.0.1", "Good");
                good.reset();
                Assert.Equal("Good", good.slaveStatus[0]);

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
            LocalMonitor.read_Config = false;
            LocalMonitor.parseServerXML(file);
            Assert.Equal("ds.example.test", LocalMonitor.local.fqdn);
            Assert.Equal("\\opt\\ds", LocalMonitor.currentInstallDir);
            Assert.Equal("10.1.2.3", LocalMonitor.currentDBLoc);
            Assert.Equal("dasdb", LocalMonitor.db_Name);
            Assert.Equal("dsuser", LocalMonitor.db_Username);
            Assert.Equal("dspass", LocalMonitor.db_Password);
            Assert.Equal(8071, LocalMonitor.dualShield_PingPort);

            // Credentials read from cfg.xml stand over the file's.
            LocalMonitor.read_Config = true;
            LocalMonitor.db_Username = "fromcfg";
            LocalMonitor.parseServerXML(file);
            Assert.Equal("fromcfg", LocalMonitor.db_Username);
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
            var cfg = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\cfg.xml");
            Assert.DoesNotContain("db-secret", cfg);
            Assert.DoesNotContain("mail-secret", cfg);

            LocalMonitor.local.ip = null;
            LocalMonitor.db_Password = null;
            LocalMonitor.skipErrors = null;
            Alert.isEnabled = false;
            Alert.password = "";
            DataStore.readAll();

            Assert.True(LocalMonitor.read_Config);
            Assert.Equal("10.9.8.76", LocalMonitor.local.ip);
            Assert.Equal("db-secret", LocalMonitor.db_Password);
            Assert.Equal(7, LocalMonitor.local.connectionTimeout);
            Assert.Equal("users", LocalMonitor.skipErrors.Single().tn);
            Assert.True(Alert.isEnabled);
            Assert.Equal("mail-secret", Alert.password);
            Assert.Equal(2525, Alert.smtp.Port);
        }

        [Fact]
        public void SmtpUsesSslOnlyOnPort587()
        {
            Alert.configSMTP("mailer", "secret", "smtp.test.local", 587);
            Assert.True(Alert.smtp.EnableSsl);
            Assert.Equal("smtp.test.local", Alert.smtp.Host);
            Alert.configSMTP("mailer", "secret", "", 25);
            Assert.False(Alert.smtp.EnableSsl);
            Assert.Equal("smtp.test.local", Alert.smtp.Host);
        }
    }
}
