/*
 * Serves a JSON control API under /api/ on an EmbedIO web server, with each handler routed by the
 * verb and path in its attribute. Handlers read the request body with ParseJson, call the static
 * LocalMonitor, DataStore, Backup, Alert and Replication classes, and serialize the result with
 * Newtonsoft before writing it through JsonResponse. Settings handlers assign static fields and
 * then call DataStore.SaveAll to persist them. Long operations run on a new Thread and reply at
 * once, and clients poll get/operationStatus for progress. Every handler catches Exception, logs
 * it through DataStore.WriteLog and returns false.
 */
using DSAssist.Models;
using Ionic.Zip;
using Unosquare.Labs.EmbedIO;
using Unosquare.Labs.EmbedIO.Constants;
using Unosquare.Labs.EmbedIO.Modules;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using MySql.Data.MySqlClient;
using System.Xml.Linq;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using System.Threading;
using Unosquare.Net;

namespace DSAssist
{
    public class ApiControl : WebApiController
    {
        /// <summary>
        /// Shared prefix for every route attribute below, so changing it moves all endpoints
        /// together.
        /// </summary>
        const string RelativePath = "/api/";

        [WebApiHandler(HttpVerbs.Options, RelativePath + "post/*")]
        public bool optionsCommand(WebServer server, HttpListenerContext context)
        {
            try
            {
                context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                context.Response.AddHeader("Access-Control-Allow-Headers", "Origin, X-Requested-With, Content-Type, Accept");
                context.Response.AddHeader("Access-Control-Allow-Methods", "GET,POST");

                // The serialized value is a JSON string literal that includes the caller's
                // address, and the result of JsonResponse is returned as the handler's result.
                return context.JsonResponse(JsonConvert.SerializeObject("CORS OPTIONS REQUEST ALLOWED " + context.Request.UserHostAddress));
            }
            catch (Exception e)
            {
                // The message, inner exception and stack trace go into a single log line, and this
                // path writes no JSON of its own before returning false.
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Get, RelativePath + "get/status")]
        public bool getStatus(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Serializes the whole LocalMonitor.local object, so every public member it has
                // becomes part of the reply.
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.local));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Get, RelativePath + "get/settings")]
        public bool getSettings(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Combines the monitor's stored username, timeout and skip list with a freshly
                // built SMTPSettings and the backup state; db_Password is not part of this object.
                return context.JsonResponse(JsonConvert.SerializeObject(new
                {
                    dbuser = LocalMonitor.db_Username,
                    connectionTimeout = LocalMonitor.local.connectionTimeout,
                    skipErrors = LocalMonitor.skipErrors,
                    smtp = new SMTPSettings(),
                    backup = Backup.BackupSettingsAndStatus
                }));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/setIP")]
        public bool setIP(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The Address from the IpAddress body is stored as the IP attribute and ipquery is
                // cleared, SaveAll persists both, and FindAllReplicationNodes runs only after the
                // new address has been stored and saved.
                LocalMonitor.local.setAttribute("IP", context.ParseJson<IpAddress>().Address);
                LocalMonitor.local.ipquery = false;
                DataStore.SaveAll();
                LocalMonitor.FindAllReplicationNodes();
                // Replies with LocalMonitor.local.ip rather than the request value, so the client
                // sees what setAttribute stored.
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.local.ip));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/credentials")]
        public bool credentials(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Expects the fields user, password and connectionTimeout; a missing string field
                // casts to null, while a missing or non-numeric connectionTimeout makes the int
                // cast throw after the username and password are already assigned but before
                // SaveAll runs.
                var body = context.ParseJson<JObject>();
                LocalMonitor.db_Username = (string)body["user"];
                LocalMonitor.db_Password = (string)body["password"];
                // local.dbuser mirrors the username, but the password is kept only in
                // LocalMonitor.db_Password.
                LocalMonitor.local.dbuser = LocalMonitor.db_Username;
                LocalMonitor.local.connectionTimeout = (int)body["connectionTimeout"];
                DataStore.SaveAll();
                return context.JsonResponse(JsonConvert.SerializeObject("Credentials saved"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/checkConnection")]
        public bool checkConnection(WebServer server, HttpListenerContext context)
        {
            try
            {
                var body = context.ParseJson<JObject>();
                // These credentials go straight to checkConnectionToServers and are not stored,
                // unlike post/credentials; whatever the check returns is serialized as is.
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.checkConnectionToServers((string)body["user"], (string)body["password"])));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/skipErrors")]
        public bool skipErrors(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The posted array replaces the whole skip list rather than merging with it, and
                // the stored list is echoed back.
                LocalMonitor.skipErrors = context.ParseJson<MySQLError[]>();
                DataStore.SaveAll();
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.skipErrors));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/smtp")]
        public bool smtp(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Null username, password or server fall back to "" through ??, but port has no
                // fallback, so a missing port throws after the five Alert fields are already
                // changed and before configSMTP or SaveAll run.
                var body = context.ParseJson<JObject>();
                Alert.isEnabled = (bool)body["isEnabled"];
                Alert.triggerAlert = (int)body["triggerAlert"];
                Alert.minutesAlert = (int)body["minutesAlert"];
                Alert.from = (string)body["from"];
                Alert.to = (string)body["to"];
                Alert.configSMTP((string)body["username"] ?? "", (string)body["password"] ?? "", (string)body["server"] ?? "", (int)body["port"]);
                DataStore.SaveAll();
                // A new SMTPSettings is built after the update, so the reply shows the values just
                // applied.
                return context.JsonResponse(JsonConvert.SerializeObject(new SMTPSettings()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/backupSettings")]
        public bool backupSettings(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The body reuses the BackupSettingsAndStatus shape, and its six settings fields
                // are passed to SaveBackupSettings.
                var body = context.ParseJson<BackupSettingsAndStatus>();
                Backup.SaveBackupSettings(body.Enabled, body.Cron, body.ExcludeLogAndHistory, body.BackupLocation, body.CleanupBackupFiles, body.NumberOfBackupFiles);
                return context.JsonResponse(JsonConvert.SerializeObject(Backup.BackupSettingsAndStatus));
            }
            catch (ApplicationException e)
            {
                // An ApplicationException from saving is returned to the client as a 400 with its
                // message and is not logged; this catch must stay ahead of the general one,
                // because C# rejects a more general catch placed first.
                context.Response.StatusCode = 400;
                return context.JsonResponse(JsonConvert.SerializeObject(e.Message));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/backupNow")]
        public bool backupNow(WebServer server, HttpListenerContext context)
        {
            try
            {
                var body = context.ParseJson<BackupSettingsAndStatus>();
                // Only BackupLocation and ExcludeLogAndHistory from the body are used; the backup
                // runs on its own thread, so exceptions inside it are outside this try, and
                // progress shows up in the backup member of get/operationStatus.
                new Thread(() => Backup.BackupNow(body.BackupLocation, body.ExcludeLogAndHistory)).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Backup started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/stopDs")]
        public bool stopDs(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The reply carries the DualShield service status read right after stopDs returns.
                LocalMonitor.stopDs();
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.service_DualShield.Status.ToString()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/startDs")]
        public bool startDs(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Reports the DualShield service status read right after startDs returns.
                LocalMonitor.startDs();
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.service_DualShield.Status.ToString()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/toggleDs")]
        public bool toggleDs(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Reports the DualShield service status read right after toggleDs returns.
                LocalMonitor.toggleDs();
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.service_DualShield.Status.ToString()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/toggleMySql")]
        public bool toggleMySql(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Reports the MySQL service status, not the DualShield one, read after toggleMySql
                // returns.
                LocalMonitor.toggleMySql();
                return context.JsonResponse(JsonConvert.SerializeObject(LocalMonitor.service_MySQL.Status.ToString()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/skipError")]
        public bool skipError(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Reuses the IpAddress body to choose the server and runs skipError synchronously,
                // unlike skipAllErrors.
                LocalMonitor.skipError(context.ParseJson<IpAddress>().Address);
                return context.JsonResponse(JsonConvert.SerializeObject("Skipped one error"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/skipAllErrors")]
        public bool skipAllErrors(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The address is parsed on the request thread before the new thread starts, so a
                // bad body still reaches this catch, and the lambda captures only the string.
                var ip = context.ParseJson<IpAddress>().Address;
                new Thread(() => LocalMonitor.skipAllErrors(ip)).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Skipping all errors"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/checkServerConfig")]
        public bool checkServerConfig(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The empty result is passed by ref, so checkServerConfig can fill it or replace
                // it before it is serialized.
                var result = new ReplicationConfigResult();
                LocalMonitor.checkServerConfig(ref result);
                return context.JsonResponse(JsonConvert.SerializeObject(result));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/modifyMySQLConfig")]
        public bool modifyMySQLConfig(WebServer server, HttpListenerContext context)
        {
            try
            {
                var body = context.ParseJson<JObject>();
                // Expects serverid, cluster as a string array, skipCommonErrors and
                // excludeLogTables; any of these missing makes the cast or ToObject call throw
                // into the catch.
                return context.JsonResponse(JsonConvert.SerializeObject(Replication.modifyMySQLConfig((int)body["serverid"], body["cluster"].ToObject<string[]>(),
                    (bool)body["skipCommonErrors"], (bool)body["excludeLogTables"])));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/setupSelfAsNode")]
        public bool setupSelfAsNode(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Accepts an array of ReplicationConfigResult, the same type that
                // post/checkServerConfig returns.
                return context.JsonResponse(JsonConvert.SerializeObject(Replication.setupSelfAsNode(context.ParseJson<ReplicationConfigResult[]>())));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Get, RelativePath + "get/replicationSettings")]
        public bool replicationSettings(WebServer server, HttpListenerContext context)
        {
            try
            {
                return context.JsonResponse(JsonConvert.SerializeObject(Replication.checkReplicationSettings()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/destroyCluster")]
        public bool destroyCluster(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Runs on its own thread and replies at once; progress is read from
                // DataStore.clusterDestructionStatus through get/operationStatus.
                new Thread(() => Replication.destroyCluster()).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Cluster destruction started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/repairReplication")]
        public bool repairReplication(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The flag is read on the request thread, so a missing or non-boolean
                // backupRequired fails here and the repair thread is never started.
                var backupRequired = (bool)context.ParseJson<JObject>()["backupRequired"];
                new Thread(() => Replication.RepairReplication(backupRequired)).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Repair started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/rebuildReplication")]
        public bool rebuildReplication(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The rebuild request is fully parsed before the thread starts; rebuildStatus in
                // get/operationStatus reports its progress.
                var request = context.ParseJson<ServerRebuildRequest>();
                new Thread(() => Replication.RebuildReplication(request)).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Rebuild started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/backupDbForRebuild")]
        public bool backupDbForRebuild(WebServer server, HttpListenerContext context)
        {
            try
            {
                var ip = context.ParseJson<IpAddress>().Address;
                // The backup for the given address runs on its own thread, and the reply names
                // that address.
                new Thread(() => Replication.CreateDatabaseBackupForRebuild(ip)).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Backup for " + ip + " started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/testReceive")]
        public bool testReceive(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Runs the receive test synchronously and returns its result directly.
                return context.JsonResponse(JsonConvert.SerializeObject(DataStore.testReceiveThread()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/testSend")]
        public bool testSend(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Sends the test to the posted address synchronously and serializes the outcome.
                return context.JsonResponse(JsonConvert.SerializeObject(DataStore.testSending(context.ParseJson<IpAddress>().Address)));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/receiveClone")]
        public bool receiveClone(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Runs startListen synchronously; listeningForFile in get/operationStatus reflects
                // the listening state afterward.
                return context.JsonResponse(JsonConvert.SerializeObject(DataStore.startListen()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/sendClone")]
        public bool sendClone(WebServer server, HttpListenerContext context)
        {
            try
            {
                var ip = context.ParseJson<IpAddress>().Address;
                // Zipping and sending run in order on one thread, and sending starts only when
                // zipDualShield returns true; zipPercentage and sending in get/operationStatus
                // report progress.
                new Thread(() => { if (DataStore.zipDualShield()) DataStore.sendZippedDualShield(ip); }).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Clone to " + ip + " started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/unpackClone")]
        public bool unpackClone(WebServer server, HttpListenerContext context)
        {
            try
            {
                var body = context.ParseJson<JObject>();
                // Unlike repairReplication, the casts run inside the thread, so a missing "custom"
                // flag throws on the background thread and not in this try.
                new Thread(() => DataStore.unpackDualShield((bool)body["custom"], (string)body["customPath"])).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Unpacking started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/deployClone")]
        public bool deployClone(WebServer server, HttpListenerContext context)
        {
            try
            {
                var body = context.ParseJson<JObject>();
                // deploying is set on the request thread before the thread starts, so a status
                // poll made right after the reply already sees it as true.
                DataStore.deploying = true;
                // jvmms, jvmmx, custom, customPath, ipAddress and options are all read inside the
                // thread, so casting errors are not caught by this handler.
                new Thread(() => DataStore.deployClone((int)body["jvmms"], (int)body["jvmmx"], (bool)body["custom"], (string)body["customPath"],
                    (string)body["ipAddress"], body["options"].ToObject<string[]>())).Start();
                return context.JsonResponse(JsonConvert.SerializeObject("Deployment started"));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Post, RelativePath + "post/changeDSPath")]
        public bool changeDSPath(WebServer server, HttpListenerContext context)
        {
            try
            {
                var body = context.ParseJson<JObject>();
                // Runs synchronously with the file, oldPath and newPath fields; the reply names
                // the file that was passed in.
                DataStore.changeDSPath((string)body["file"], (string)body["oldPath"], (string)body["newPath"]);
                return context.JsonResponse(JsonConvert.SerializeObject("Path changed in " + (string)body["file"]));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Get, RelativePath + "get/debugReport")]
        public bool debugReport(WebServer server, HttpListenerContext context)
        {
            try
            {
                // Builds the debug report synchronously on every request.
                return context.JsonResponse(JsonConvert.SerializeObject(DataStore.generateDebugReport()));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }

        [WebApiHandler(HttpVerbs.Get, RelativePath + "get/operationStatus")]
        public bool operationStatus(WebServer server, HttpListenerContext context)
        {
            try
            {
                // The projection initializers take their JSON keys from the DataStore field names,
                // so renaming a field changes the key that polling clients read.
                return context.JsonResponse(JsonConvert.SerializeObject(new
                {
                    DataStore.cloneStatus,
                    DataStore.zipPercentage,
                    DataStore.sending,
                    DataStore.deploying,
                    DataStore.listeningForFile,
                    DataStore.rebuildStatus,
                    DataStore.repairStatus,
                    DataStore.clusterDestructionStatus,
                    backup = Backup.BackupSettingsAndStatus
                }));
            }
            catch (Exception e)
            {
                DataStore.WriteLog("API Error " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
                return false;
            }
        }
    }
}
