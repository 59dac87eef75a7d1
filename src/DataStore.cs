/*
 * Holds shared static state: settings persist to cfg.xml with credentials encrypted, and all
 * routines log to log.txt under a lock. Cloning runs across two hosts: the source stops its
 * services, zips the installation into DSPackage.zip and streams it to TCP port 8098, where
 * listenThread, started by startListen, rebuilds the file. The target then extracts the package,
 * and deployClone registers services, registry keys, a shortcut and a hosts entry. Both ends use a
 * stop-and-wait protocol of hashed packets and 256-byte replies, which sendFile and
 * listenFileThread reuse for any file through a second socket set. Progress is published in static
 * status strings.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Ionic.Zip;
using Newtonsoft.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using System.Net.Http;
using System.Diagnostics;

namespace DSAssist
{ 
    /// <summary>
    /// Every member is static, so sockets, writers and flags are process-wide: the clone sender and
    /// the clone receiver both keep their connection in clientSock, and the second set
    /// (otherServerSock, otherClientSock, otherBWrite) is likewise shared by sendFile and
    /// listenFileThread.
    /// </summary>
    public static class DataStore
    {
        // The list of DualShield Site serveres
        public static List<DataPacket> serverlist = new List<DataPacket>();
        // The thread that listens for connections
        public static Thread listeningThread;
        // Are we listening for connections?
        public static bool listeningForFile = false;
        // Percentage of work completed (for cloning)
        public static int zipPercentage = 0;
        // Are we currently sending a folder?
        public static bool sending = false;
        // Are we in the middle of a clone deployment?
        public static bool deploying = false;
        // Current zipping/sending/deploying status for clones
        public static string cloneStatus = "Fetching Status...";
        // clone socket
        public static Socket clientSock;
        /// <summary>
        /// Listening socket bound by listenThread; it accepts a single sender and is closed when
        /// that transfer ends or fails.
        /// </summary>
        public static Socket serverSock;
        /// <summary>
        /// Writer for the incoming DSPackage.zip; listenThread deletes any old package first and
        /// opens this in Append mode, so the file holds only payloads accepted in the current
        /// transfer.
        /// </summary>
        public static BinaryWriter bWrite;
        //Used for encryption and decyption for passwords
        private static string salt = "REPLACE_WITH_SALT";
        /// <summary>
        /// Password fed to Rfc2898DeriveBytes together with salt in NewRijndaelManaged; changing
        /// either value changes the derived key and IV, so values already encrypted in cfg.xml can
        /// no longer be decrypted and readAll ends in its failure path.
        /// </summary>
        internal const string Inputkey = "REPLACE_WITH_KEY";

        //testing variables
        public static bool testSend = false;
        /// <summary>
        /// Set to true by testReceiveThread once a test connection has been accepted on port 8098.
        /// </summary>
        public static bool testReceive = false;

        //Synchronization for multiples threads which write into log file

        static readonly object writeLock = new object();
        /// <summary>
        /// Held by SaveAll and readAll so cfg.xml is never read while another thread rewrites it
        /// and two saves cannot interleave; writeLock plays the same role for log.txt.
        /// </summary>
        static readonly object cfg = new object();

        // File Transfer

        // Secondary Listening Thread
        public static Thread otherListeningThread;
        //Secondary Socket
        public static Socket otherServerSock;
        /// <summary>
        /// Holds the outgoing connection in sendFile and the accepted connection in
        /// listenFileThread.
        /// </summary>
        public static Socket otherClientSock;
        /// <summary>
        /// Writer for the file named in listenFileThread; opened only after any existing file at
        /// that path has been deleted.
        /// </summary>
        public static BinaryWriter otherBWrite;
        
        //Variables for file send
        public static bool sendingOtherFile = false;
        /// <summary>
        /// Set by sendFile at each stage, including the truncated transfer percentage and the error
        /// texts, for other threads to read.
        /// </summary>
        public static string sendOtherFileStatus = "Fetching Status...";
        public static bool listeningForOtherFile = false;
        public static string rebuildStatus = "Fetching Status...";
        /// <summary>
        /// Set by listenFileThread to the receive percentage after each packet and to an error text
        /// when the receive fails.
        /// </summary>
        public static string recieveFileStatus = "";
        public static string repairStatus = "Fetching Status...";
        //Cluster Destruction Status
        public static string clusterDestructionStatus = "Fetching Status...";

        /// <summary>
        /// Rebuilds cfg.xml from the current in-memory values of LocalMonitor, Alert and Backup,
        /// writing a fresh document each time rather than editing the old one. Any exception, for
        /// example a null Alert.username whose Length is read, is logged and aborts before the
        /// document is saved, so the previous file stays as it was.
        /// </summary>
        public static void SaveAll()
        {
            // Holding cfg for the whole build and save keeps readAll from loading a half-written
            // file.
            lock(cfg)
            {
                try
                {
                    //Create a new xml document
                    var xDoc = new XDocument();
                    //XML Header Defenition
                    xDoc.Add(new XElement("Settings"));
                    //Header: <ConnectionSettings>
                    //Child: <Local-IP></Local-IP>
                    xDoc.Element("Settings").Add(new XElement("Local-IP", LocalMonitor.local.ip));
                    //Child: <db_Username></db_Username>
                    xDoc.Element("Settings").Add(new XElement("db_Username", LocalMonitor.db_Username));
                    //Encrypt and Child: <db_Password></db_Password>
                    if (!(LocalMonitor.db_Password == null || LocalMonitor.db_Password.Length <= 0))
                    {
                        // EncryptRijndael throws on an empty string, so a blank password is left
                        // out as an element entirely; readAll reads a missing db_Password element
                        // back as an empty string.
                        string encryptedPassword = EncryptRijndael(LocalMonitor.db_Password, salt);
                        xDoc.Element("Settings").Add(new XElement("db_Password", encryptedPassword));
                    }
                    //Child: <ConnectionTimeout></ConnectionTimeout>
                    xDoc.Element("Settings").Add(new XElement("ConnectionTimeout", LocalMonitor.local.connectionTimeout));

                    //Append SkipErrors Header
                    xDoc.Element("Settings").Add(new XElement("SkipErrors"));
                    //Append Child for each SkipError
                    foreach (MySQLError err in LocalMonitor.skipErrors)
                    {
                        // A null slot ends the loop, so entries after the first null in skipErrors
                        // are not saved; arrays built by readAll contain no nulls.
                        if (err == null) break;
                        // Each skip entry becomes an Error element with ID, Desc and TableName
                        // attributes, exactly the three attributes readAll requires when reading
                        // it back.
                        var temp = new XElement("Error");
                        //Add each tag with attribute of see below
                        temp.SetAttributeValue("ID", err.id);
                        temp.SetAttributeValue("Desc", err.desc);
                        temp.SetAttributeValue("TableName", err.tn);

                        xDoc.Element("Settings").Element("SkipErrors").Add(temp);
                    }
                    //Add Email Alert Settings
                    var AlertSettings = new XElement("AlertSettings");
                    // Booleans are written with their default text, True or False, which readAll
                    // parses back with Boolean.Parse.
                    AlertSettings.SetAttributeValue("Enabled", Alert.isEnabled);
                    AlertSettings.SetAttributeValue("Configured", Alert.isConfigured);
                    // Credentials are encrypted only when non-empty, since EncryptRijndael throws
                    // on empty input; an empty attribute tells readAll to skip decryption.
                    if (Alert.username.Length > 0)
                        AlertSettings.SetAttributeValue("Username", EncryptRijndael(Alert.username, salt));
                    else
                        AlertSettings.SetAttributeValue("Username", "");
                    if (Alert.password.Length > 0)
                        AlertSettings.SetAttributeValue("Password", EncryptRijndael(Alert.password, salt));
                    else
                        AlertSettings.SetAttributeValue("Password", "");
                    // Server, addresses and the numeric alert settings are stored as plain text;
                    // readAll parses the three numbers with TryParse, so an unreadable number
                    // comes back as 0.
                    AlertSettings.SetAttributeValue("Server", Alert.server);
                    AlertSettings.SetAttributeValue("Port", Alert.port);
                    AlertSettings.SetAttributeValue("From", Alert.from);
                    AlertSettings.SetAttributeValue("To", Alert.to);
                    AlertSettings.SetAttributeValue("AlertTrigger", Alert.triggerAlert);
                    AlertSettings.SetAttributeValue("RepeatAlert", Alert.minutesAlert);
                    xDoc.Element("Settings").Add(AlertSettings);
                    // Add Backup Settings
                    var backupSettings = new XElement("BackupSettings");
                    // When Cron or BackupLocation is null, SetAttributeValue leaves that attribute
                    // out, and readAll reads these two with null-conditional access, yielding null
                    // again.
                    backupSettings.SetAttributeValue("Cron", Backup.BackupSettingsAndStatus.Cron);
                    backupSettings.SetAttributeValue("ExcludeLogAndHistory", Backup.BackupSettingsAndStatus.ExcludeLogAndHistory);
                    backupSettings.SetAttributeValue("BackupLocation", Backup.BackupSettingsAndStatus.BackupLocation);
                    backupSettings.SetAttributeValue("Enabled", Backup.BackupSettingsAndStatus.Enabled);
                    backupSettings.SetAttributeValue("CleanupBackupFiles", Backup.BackupSettingsAndStatus.CleanupBackupFiles);
                    backupSettings.SetAttributeValue("NumberOfBackupFiles", Backup.BackupSettingsAndStatus.NumberOfBackupFiles);
                    xDoc.Element("Settings").Add(backupSettings);
                    //Save the document inside the ralmefenmonitor application folder
                    xDoc.Save(AppDomain.CurrentDomain.BaseDirectory + "\\cfg.xml");
                }
                // Catch exceptions and log (will not save document)
                catch (Exception ex)
                {
                    // Message, inner exception and stack trace go to log.txt; nothing is rethrown,
                    // so callers cannot tell that the save failed.
                    WriteLog("Error Saving Configuration: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Loads cfg.xml into the static settings of LocalMonitor, Alert and Backup and sets
        /// LocalMonitor.read_Config to report success. Required elements and attributes are read
        /// without null checks, so a missing one throws and sends control to the catch; fields
        /// assigned before that point keep their new values.
        /// </summary>
        public static void readAll()
        {
            // Same lock as SaveAll, so a concurrent save cannot replace the file mid-read.
            lock(cfg)
            {
                try
                {
                    //Load document relative to ralmefenmonitor application folder
                    XDocument xDoc = XDocument.Load(AppDomain.CurrentDomain.BaseDirectory + "\\cfg.xml");
                    // Access root XML
                    var settings = xDoc.Root;
                    // Read access credentials of MySQL DB
                    LocalMonitor.db_Username = settings.Element("db_Username").Value;
                    // SaveAll leaves out a blank password.
                    LocalMonitor.db_Password = settings.Element("db_Password") == null ? "" : DecryptRijndael(settings.Element("db_Password").Value, salt);
                    // Read Connection timeout, if set to 0 or cannot parse (3 seconds minimum)
                    int connectionTimeout;
                    // TryParse leaves 0 when the text is not a number, and 0 keeps the existing
                    // timeout. Example: "15" sets 15, while "" or "abc" leaves the current value
                    // untouched.
                    int.TryParse(settings.Element("ConnectionTimeout").Value, out connectionTimeout);
                    if (connectionTimeout != 0)
                        LocalMonitor.local.connectionTimeout = connectionTimeout;
                    //Sync Same credentials over to local monitor database settings
                    LocalMonitor.local.dbuser = LocalMonitor.db_Username;
                    //Read Skipped Error Codes
                    var errors = xDoc.Descendants("Error").Select(error => new
                                                                      {
                                                                          id = error.Attribute("ID").Value,
                                                                          desc = error.Attribute("Desc").Value,
                                                                          tn = error.Attribute("TableName").Value
                                                                      });
                    //Add Skipped Codes into accessible object.
                    var skipErrors = new MySQLError[xDoc.Descendants("Error").Count()];
                    int i = 0;
                    // The projection is lazy: a missing ID, Desc or TableName attribute throws
                    // only here, when the element is enumerated, and that also lands in the catch.
                    foreach (var err in errors)
                    {

                        // Entries keep document order, so the skip list matches the order SaveAll
                        // wrote.
                        var mySQLError = new MySQLError(err.id, err.desc, err.tn);
                        skipErrors[i] = mySQLError;
                        i++;
                    }
                    //Read Alert Settings
                    Alert.isEnabled = Boolean.Parse(settings.Element("AlertSettings").Attribute("Enabled").Value);
                    Alert.isConfigured = Boolean.Parse(settings.Element("AlertSettings").Attribute("Configured").Value);
                    // An empty Username attribute stands for no stored name; only non-empty text
                    // is decrypted because DecryptRijndael throws on empty input.
                    if (settings.Element("AlertSettings").Attribute("Username").Value.Length > 0)
                        Alert.username = DecryptRijndael(settings.Element("AlertSettings").Attribute("Username").Value, salt);
                    else
                        Alert.username = "";
                    if (settings.Element("AlertSettings").Attribute("Password").Value.Length > 0)
                        Alert.password = DecryptRijndael(settings.Element("AlertSettings").Attribute("Password").Value, salt);
                    else
                        Alert.password = "";
                    Alert.server = settings.Element("AlertSettings").Attribute("Server").Value;
                    // TryParse writes straight into Alert.port and leaves 0 there when the text
                    // does not parse.
                    int.TryParse(settings.Element("AlertSettings").Attribute("Port").Value, out Alert.port);
                    Alert.from = settings.Element("AlertSettings").Attribute("From").Value;
                    Alert.to = settings.Element("AlertSettings").Attribute("To").Value;
                    int.TryParse(settings.Element("AlertSettings").Attribute("AlertTrigger").Value, out Alert.triggerAlert);
                    int.TryParse(settings.Element("AlertSettings").Attribute("RepeatAlert").Value, out Alert.minutesAlert);
                    // Configure SMTP needs to be called to configure network handler
                    Alert.configSMTP(Alert.username, Alert.password, Alert.server, Alert.port);
                    //Move temp skipErrors list into actual skipErrors
                    LocalMonitor.skipErrors = skipErrors;
                    try
                    {
                        // Try to read local ip, default already exists.
                        var tmpLoc = settings.Element("Local-IP").Value;
                        if (tmpLoc.Length > 8)
                        {
                            LocalMonitor.local.ip = tmpLoc; // If exists set
                        }
                    }
                    catch (Exception) { }

                    // BackupSettings is optional, so files without it still load. Cron and
                    // BackupLocation use null-conditional reads and become null when absent; the
                    // other four attributes are parsed directly and throw when missing or
                    // malformed.
                    if (settings.Element("BackupSettings") != null)
                    {
                        Backup.BackupSettingsAndStatus.Cron = settings.Element("BackupSettings").Attribute("Cron")?.Value;
                        Backup.BackupSettingsAndStatus.ExcludeLogAndHistory = bool.Parse(settings.Element("BackupSettings").Attribute("ExcludeLogAndHistory").Value);
                        Backup.BackupSettingsAndStatus.BackupLocation = settings.Element("BackupSettings").Attribute("BackupLocation")?.Value;
                        Backup.BackupSettingsAndStatus.Enabled = bool.Parse(settings.Element("BackupSettings").Attribute("Enabled").Value);
                        Backup.BackupSettingsAndStatus.CleanupBackupFiles = bool.Parse(settings.Element("BackupSettings").Attribute("CleanupBackupFiles").Value);
                        Backup.BackupSettingsAndStatus.NumberOfBackupFiles = int.Parse(settings.Element("BackupSettings").Attribute("NumberOfBackupFiles").Value);
                    }

                    // Reached only when every step above succeeded.
                    LocalMonitor.read_Config = true; //Mark read config done

                }
                // Catch Exceptions and Log to text file
                catch (Exception e)
                {
                    // Any load or parse failure, including a missing cfg.xml, is handled as a
                    // first run: the application-folder shortcut is written, the skip list is
                    // emptied and read_Config is cleared.
                    WriteLog("Config File Missing: " + e.Message);
                    createShortcut();
                    //config file error, assume first run
                    //Use these Default Ignores when reading the file has failed.
                    LocalMonitor.skipErrors = new MySQLError[0];
                    LocalMonitor.read_Config = false;
                }
            }
        }

        /// <summary>
        /// Appends one line, prefixed with the local time, to log.txt in the application folder.
        /// The lock serializes writers from every thread, and any failure, including a null message
        /// whose Trim throws, is swallowed so logging never raises into the caller.
        /// </summary>
        public static void WriteLog(string s)
        {
            lock (writeLock)
            {
                try
                {
                    // BaseDirectory normally ends with a separator, so none is added here; cfg.xml
                    // paths add "\\" anyway, giving a doubled backslash that Windows accepts.
                    string logpath = AppDomain.CurrentDomain.BaseDirectory + "log.txt";
                    // Opened in append mode and closed on every call, so each line is on disk
                    // before the lock is released.
                    StreamWriter sw = new StreamWriter(logpath, true);
                    sw.WriteLine(DateTime.Now.ToString() + ": " + s.Trim());
                    sw.Flush();
                    sw.Close();
                }
                catch (Exception) { }
            }
        }

        //Used for saving and restoring encrypted passwords
        static string EncryptRijndael(string text, string salt)
        {
            // Encrypts text with the key and IV from NewRijndaelManaged and returns the ciphertext
            // as Base64. Null or empty input throws, which is why SaveAll tests lengths before
            // calling.
            if (string.IsNullOrEmpty(text))
                throw new ArgumentNullException("text");

            RijndaelManaged aesAlg = NewRijndaelManaged(salt);

            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                // The StreamWriter writes the text as UTF-8 into the CryptoStream; disposing it
                // closes the chain, and the CryptoStream writes the final padded block when
                // closed.
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(text);
                    }
                }
                // ToArray is read only after the inner usings end, because the last block is not
                // in msEncrypt until the CryptoStream has been closed; MemoryStream.ToArray still
                // works on a closed stream.
                return Convert.ToBase64String(msEncrypt.ToArray());
            }
        }

        /// <summary>
        /// Reverses EncryptRijndael: decodes the Base64, decrypts with the same derived key and IV
        /// and reads the UTF-8 text to its end. Empty input throws ArgumentNullException and
        /// non-Base64 input a plain Exception; readAll lets either fall into its catch.
        /// </summary>
        static string DecryptRijndael(string cipherText, string salt)
        {
            if (string.IsNullOrEmpty(cipherText))
                throw new ArgumentNullException("cipherText");
            // Screens the text with IsBase64String before Convert.FromBase64String sees it.
            if (!IsBase64String(cipherText))
                throw new Exception("The cipherText input parameter is not base64 encoded");

            string plaintext;

            RijndaelManaged aesAlg = NewRijndaelManaged(salt);

            ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
            using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        plaintext = srDecrypt.ReadToEnd();
                    }
                }
            }
            return plaintext;
        }

        /// <summary>
        /// Accepts text whose trimmed length is a multiple of 4 and which holds only Base64
        /// letters, digits, + and /, followed by up to three = signs. Example: "abcd" passes, "abc"
        /// fails the length test and "ab-d" fails the pattern.
        /// </summary>
        static bool IsBase64String(string base64String)
        {
            base64String = base64String.Trim();
            return (base64String.Length % 4 == 0) && Regex.IsMatch(base64String, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);

        }
        /// <summary>
        /// Builds the cipher object used in both directions: the ASCII bytes of salt and the
        /// constant Inputkey go through Rfc2898DeriveBytes (PBKDF2 with its default SHA-1 and 1000
        /// iterations). Rfc2898DeriveBytes throws when the salt is shorter than 8 bytes.
        /// </summary>
        static RijndaelManaged NewRijndaelManaged(string salt)
        {
            if (salt == null) throw new ArgumentNullException("salt");

            var saltBytes = Encoding.ASCII.GetBytes(salt);
            var key = new Rfc2898DeriveBytes(Inputkey, saltBytes);

            var aesAlg = new RijndaelManaged();
            // RijndaelManaged defaults to a 256-bit key and 128-bit block, so this takes 32 bytes
            // for the key and the next 16 bytes of the same derived stream for the IV; swapping
            // the two calls would change both values and stored settings would no longer decrypt.
            aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
            aesAlg.IV = key.GetBytes(aesAlg.BlockSize / 8);

            return aesAlg;
        }

        //Used to decrypt passwords
        public static string decryptString(string pass, string key)
        {
            // Decrypts hex-encoded AES ciphertext: the key is the first 16 bytes of the SHA-1 hash
            // of key's UTF-8 bytes, the mode is ECB with PKCS7 padding, and the plaintext is read
            // as UTF-8. Any failure is logged and null is returned instead of throwing.
            try
            {
                Aes aesCrypto = Aes.Create("AES");

                var stringBytes = Encoding.UTF8.GetBytes(key);

                byte[] hashedKeyFromString = SHA1.Create().ComputeHash(stringBytes);

                // SHA-1 yields 20 bytes; only the first 16 are copied, giving a 128-bit AES key.
                byte[] actualKeyUsed = new byte[16];

                Array.ConstrainedCopy(hashedKeyFromString, 0, actualKeyUsed, 0, 16);

                aesCrypto.Key = actualKeyUsed;
                // hex encode
                byte[] cipherTextBytes = new byte[pass.Length >> 1];

                for (int x = 0; x < pass.Length >> 1; ++x)
                {
                    // The first character of each pair is the high nibble, shifted left by 4, the
                    // second the low nibble; x << 1 is the pair's starting index.
                    cipherTextBytes[x] = (byte)((GetHexVal(pass[x << 1]) << 4) + (GetHexVal(pass[(x << 1) + 1])));
                }
                // ECB uses no IV, so the random IV that Aes.Create assigns plays no part.
                aesCrypto.Mode = CipherMode.ECB;
                aesCrypto.Padding = PaddingMode.PKCS7;



                // TransformFinalBlock decrypts everything at once and strips the PKCS7 padding; a
                // wrong key or damaged input usually fails the padding check and ends in the
                // catch.
                var result = aesCrypto.CreateDecryptor().TransformFinalBlock(cipherTextBytes, 0, cipherTextBytes.Length);
                return Encoding.UTF8.GetString(result);
            }
            catch (Exception exc)
            {
                DataStore.WriteLog("Unable to decrypt password : " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                return null;
            }

        }

        // Hex form to int form converter
        public static int GetHexVal(char hex)
        {
            // Codes below 58 ('0' to '9', 48 to 57) lose 48, all others lose 87, which turns 'a'
            // to 'f' (97 to 102) into 10 to 15. Only digits and lowercase letters give values from
            // 0 to 15; 'A' (65) gives -22.
            int val = (int)hex;
            return val - (val < 58 ? 48 : 87);
        }

        //Clone Function

        public static bool zipDualShield()
        {
            // Builds DSPackage.zip in the application folder from the installation at
            // LocalMonitor's install path: stops the application service, then MySQL, zips the
            // tree without top-level backup folders and binary logs, and starts MySQL again.
            // Returns true on success; any exception sets an error cloneStatus, is logged and
            // returns false.
            try
            {
                // Refresh loads the current service state so CanStop below reflects it.
                LocalMonitor.service_DualShield.Refresh();
                var dasIniPath = LocalMonitor.path_DualShield + "\\mysql\\das.ini";
                // datadir is read from das.ini under the install folder's mysql directory with
                // doubled backslashes collapsed, so it compares with the install path; a missing
                // entry leaves null, and the ToLower call below then throws into the catch.
                var mySQLDataFolderLocation = GetDasIniEntry(dasIniPath, "datadir")?.Replace("\\\\", "\\");
                // Ensure the datadir setting is within the dualshield installation directory.
                if (!mySQLDataFolderLocation.ToLower().StartsWith(LocalMonitor.path_DualShield.ToLower()))
                    throw new Exception("MySQL Data folder locations outside of the DualShield installation directory location are not supported for the clone operation");
                // Stop DualShield Service
                if (LocalMonitor.service_DualShield.CanStop)
                {
                    // The application service is stopped before MySQL; each wait polls every 100
                    // ms with no time limit, so a service that never reaches Stopped holds this
                    // thread here.
                    cloneStatus = "Stopping DualShield Service";
                    LocalMonitor.service_DualShield.Stop();
                    WriteLog("Stopping Local DualShield Process");
                    while (!LocalMonitor.service_DualShield.Status.ToString().Equals("Stopped"))
                    {
                        System.Threading.Thread.Sleep(100);
                        LocalMonitor.service_DualShield.Refresh();
                    }
                }
                // Refresh MySQL Service
                LocalMonitor.service_MySQL.Refresh();
                // With MySQL stopped its data files stop changing, so the archive holds a
                // consistent copy of the database folder.
                if (LocalMonitor.service_MySQL.CanStop)
                {
                    cloneStatus = "Stopping MySQL Service";
                    LocalMonitor.service_MySQL.Stop(); // Stop MySQL service
                    WriteLog("Stopping Local MySQL Process");
                    while (!LocalMonitor.service_MySQL.Status.ToString().Equals("Stopped"))
                    {
                        System.Threading.Thread.Sleep(100);
                        LocalMonitor.service_MySQL.Refresh();
                    }
                }

                //Build Package
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip"))
                {
                    // A previous package is removed so the save below writes a fresh archive.
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip");
                }
                zipPercentage = 0;
                // Progress is reset before the SaveProgress handler starts publishing new values.
                cloneStatus = "Zipping DualShield Installation (" + zipPercentage + "%)";

                // Zip everything but backup folder
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
                {
                    // Add everything, but we will delete files/folders afterwards.
                    zip.UseZip64WhenSaving = Zip64Option.Always;
                    // AddDirectory adds the whole tree with entry names relative to the install
                    // folder, so the first '/' segment of each entry name is a top-level folder;
                    // unwanted entries are removed afterwards rather than skipped while adding.
                    zip.AddDirectory(LocalMonitor.path_DualShield);
                    // remove entries that were not required
                    var excludedEntries = new Collection<ZipEntry>();
                    // save and exclude backup entries
                    foreach (var directory in Directory.EnumerateDirectories(LocalMonitor.path_DualShield))
                    {
                        // Only top-level folders of the install path are tested,
                        // case-insensitively, for "backup" or "_bak_" in their path.
                        if (directory.ToLower().Contains("backup") || directory.ToLower().Contains("_bak_"))//Filter out backup folders
                        {
                            try
                            {
                                // attempt to find folder entries with "backup" or "_bak_" on the base directory level
                                var separatorIndex = directory.LastIndexOf(Path.DirectorySeparatorChar);
                                // Takes the folder name after the last separator, e.g.
                                // "C:\Inst\old_backup" gives "old_backup".
                                var folderName = directory.Substring(separatorIndex == -1 ? 0 : separatorIndex + 1);
                                foreach (ZipEntry file in zip.Entries)
                                {
                                    // Matches every entry whose first path segment equals that
                                    // folder name, ignoring case, which covers the folder entry
                                    // and everything below it.
                                    if (file.FileName.ToLower().Split('/').First().Equals(folderName.ToLower()))
                                    {
                                        // Entries are only collected here; removal waits until all
                                        // scans of zip.Entries are finished.
                                        excludedEntries.Add(file);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while filtering one folder is logged and that folder's
                                // entries stay in the archive.
                                WriteLog("Could not Filter File: " + directory + " :: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                            }
                        }
                    }
                    // Attempt to find binary logging path
                    string binlogLocation = null;
                    // zipBinLogPath ends up as a lowercase, '/'-separated prefix relative to the
                    // install folder, the form ZipEntry.FileName uses.
                    string zipBinLogPath = null;
                    //Read log-bin value
                    binlogLocation = GetDasIniEntry(dasIniPath, "log-bin")?.Replace("\\\\", "\\");
                    // Example: "mysql-bin" splits into one part, so the else branch uses the data
                    // folder; "C:\Inst\mysql\logs\mysql-bin" splits into several and takes this
                    // branch.
                    if (binlogLocation != null && binlogLocation.Replace("\\\\", "\\").Split('\\').Length > 1)
                    {
                        // Ensure the log-bin setting is within the dualshield installation directory.
                        if (!binlogLocation.ToLower().StartsWith(LocalMonitor.path_DualShield.ToLower()))
                        {
                            throw new Exception("Binlog locations outside of the DualShield installation directory location are not supported for the clone operation");
                        }
                        else
                        {
                            binlogLocation = binlogLocation.Replace("\\\\", "\\");//Remove all double backslashes
                                                                                  // remove file
                            string[] splitLocation = binlogLocation.Split('\\');
                            // Strips the file part: "C:\Inst\mysql\logs\mysql-bin" becomes
                            // "C:\Inst\mysql\logs\".
                            binlogLocation = binlogLocation.Replace(splitLocation[splitLocation.Length - 1], "");
                            // remove the data path
                            zipBinLogPath = binlogLocation.ToLower().Replace(LocalMonitor.path_DualShield.ToLower(), "").TrimStart('\\').ToLower().Replace('\\', '/');
                        }
                    }
                    else // No log-bin entry, use the MySQL data folder
                    {
                        // With no usable log-bin path the logs are looked for in the data folder,
                        // e.g. "C:\Inst\mysql\data" becomes "mysql/data".
                        zipBinLogPath = mySQLDataFolderLocation.ToLower().Replace(LocalMonitor.path_DualShield.ToLower(), "").TrimStart('\\').ToLower().Replace('\\', '/');
                    }

                    //Exclude all binary log files
                    foreach (ZipEntry file in zip.Entries.Where(x => x.FileName.ToLower().StartsWith(zipBinLogPath) && !(x.IsDirectory == true)))
                    {
                        if (file.FileName.Contains('.'))
                        {
                            // get file parts
                            string[] fileArr = file.FileName.Split('/');
                            // Within the prefix, files ending in .index are dropped, as are files
                            // whose text between the first and second dot is exactly six digits:
                            // "mysql-bin.000012" is excluded, while "ib_logfile0" (no dot) and
                            // "t1.frm" are kept.
                            var fileName = fileArr[fileArr.Length - 1];

                            // Remove index files
                            if (fileName.EndsWith(".index"))
                                excludedEntries.Add(file);

                            // Remove binary log files in the format .0000## or .00#### etc (from 000000 onwards)
                            if (fileName.Split('.')[1].Length == 6 && Int32.TryParse(fileName.Split('.')[1], out _))
                                excludedEntries.Add(file);
                        }
                    }

                    // Remove all excluded entries accumulated above.
                    zip.RemoveEntries(excludedEntries);
                    // Add Progress Handler
                    zip.SaveProgress += (o, args) =>
                    {
                        // Calculate percentage and current status
                        if (args.EntriesSaved != 0)
                        {
                            try
                            {
                                // Multiplying both counts by 100 cancels out, so the result is
                                // saved/total*100, truncated: 250 of 1000 entries gives 25. Events
                                // fired before any entry is written have EntriesSaved 0 and are
                                // skipped above.
                                decimal saved = args.EntriesSaved * 100;
                                decimal total = args.EntriesTotal * 100;
                                zipPercentage = (int)((saved / total) * 100);
                                // cloneStatus is what other threads poll while the archive is
                                // being written.
                                cloneStatus = "Zipping DualShield Installation (" + zipPercentage + "%) Files: " + args.EntriesSaved + "/" + args.EntriesTotal;
                            }
                            catch (Exception ex)
                            {
                                WriteLog("Error Calculating Zip Percentage: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                            }
                        }
                    };
                    // Save Archive.
                    zip.Save(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip");
                }
                //Restart MySQL service if it was stopped
                if (LocalMonitor.service_MySQL == null)
                {
                    foreach (ServiceController srv in ServiceController.GetServices())
                    {
                        if (srv.ServiceName.ToLower().Equals("mysql(dual)"))
                        {
                            LocalMonitor.service_MySQL = srv;
                            break;
                        }
                    }
                }
                // MySQL is restarted and polled every 100 ms, with no time limit, until Running;
                // the application service stopped above is left as it is.
                LocalMonitor.service_MySQL.Start();
                WriteLog("Starting MySQL after completion of zip process");
                while (!LocalMonitor.service_MySQL.Status.ToString().Equals("Running"))
                {
                    System.Threading.Thread.Sleep(100);
                    LocalMonitor.service_MySQL.Refresh();
                }
                WriteLog("Zipped DualShield");
                cloneStatus = "Finished Zipping DualShield";
                return true;
            }
            catch (Exception ex)
            {
                // Reached for any failure, including a datadir or log-bin path outside the install
                // folder; services stopped before the failure are not restarted here.
                cloneStatus = "ERROR: Failed to Zip DualShield Folder, see log for more details.";
                WriteLog("Error Zipping Clone: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// This function takes in a filepath to the DualShield das.ini file, and returns the configured value within the specified key argument.
        /// </summary>
        /// <param name="dasIniLocation">filepath to the das.ini file</param>
        /// <param name="key">the entry in the das.ini file to search for. All letter on the search query needs to be in lowercase</param>
        /// <returns></returns>
        private static string GetDasIniEntry(string dasIniLocation, string key) =>
            // read das.ini into list
            File.ReadAllText(dasIniLocation).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                // filter entries that start with our query and has entry configured
                .Where(x => x.Trim().ToLower().StartsWith(key) && x.Contains("=")).SingleOrDefault()
                  //split entry by equals and get the right hand side value -> remove comments and whitespace
                  ?.Split('=')[1].Split('#')[0].Trim();

        //Function that sends the zipped package to a new server
        public static bool sendZippedDualShield(string ip)
        {
            // Sends DSPackage.zip to ip on port 8098 and returns whether every byte was confirmed.
            // Each packet is a 64-byte header plus payload; after each send it waits for the
            // 256-byte reply and then advances, jumps to an offset the receiver names, or resends
            // the same offset. sending is true for the duration and cleared on every return path.
            sending = true;
            long fileSize = 0;
            int dataLength = 0;
            int pktSize = 0;
            int bytesRead = 0;
            try
            {
                // A new socket replaces whatever clientSock held; in blocking mode Send and
                // Receive below wait for the network.
                clientSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                clientSock.Blocking = true;
                cloneStatus = "Connecting to " + ip + " and Sending .zip";
                WriteLog("Clone: Attempt Connection to: " + ip);
                // BeginConnect runs in the background; the loop polls Connected every 100 ms and
                // gives up after 50 polls, about 5 seconds.
                clientSock.BeginConnect(ip, 8098, null, null);
                int tmp = 0;
                while (true)
                {
                    //Wait no more than 5 seconds to establish connection, if not, report back connection timed out.
                    System.Threading.Thread.Sleep(100);
                    tmp += 100;
                    if (clientSock.Connected)
                    {
                        WriteLog("Clone: Connected to: " + ip);
                        break;
                    }
                    if (tmp >= 5000)
                    {
                        cloneStatus = "ERROR: Timed out connecting to " + ip;
                        clientSock.Close();
                        sending = false;
                        return false;
                    }
                }
                cloneStatus = "Connected to " + ip +", Sending .zip";
                // Packets start at 1024 bytes, 960 of them payload. The size grows by a tenth
                // after each confirmed packet while it stays under 2 MiB and shrinks by a fifth
                // after a damaged exchange when above 1024, e.g. 1024 → 1126 → 1238, and 2000 →
                // 1600.
                pktSize = 1024;
                byte[] buffer = new byte[pktSize];
                byte[] rbuffer = new byte[256];
                string filepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DSPackage.zip");
                // fileSize goes into every header; the receiver takes it as the total to expect.
                fileSize = new System.IO.FileInfo(filepath).Length;
                WriteLog("Clone: Loaded DSPackage.zip - File size(bytes): " + fileSize);
                // Payload capacity is packet size minus the 64-byte header; it is recomputed every
                // time the buffer is reallocated.
                dataLength = buffer.Length - 64;//packet size minus header file size;
                MD5 md5 = MD5.Create();
                StringComparer comp = StringComparer.OrdinalIgnoreCase;  //Header hash comparer
                int counter = 1;//Progress counter
                int noConnectionCounter = 0;//No connection counter
                using (BinaryReader reader = new BinaryReader(new FileStream(filepath, FileMode.Open)))
                {
                    long totalSent = 0;
                    long progress = 0;
                    // progress is the file offset where the chunk being sent starts; totalSent
                    // becomes its end offset once it is read.
                    reader.BaseStream.Seek(progress, SeekOrigin.Begin);
                    // Reads up to dataLength bytes into the buffer just after the header; the loop
                    // ends when Read returns 0 at end of file, or by a break once everything is
                    // confirmed.
                    while ((bytesRead = reader.Read(buffer, 64, dataLength)) > 0)//dataLength, inner data payload max length
                    {
                        // totalSent is counted ahead of confirmation and wound back in every
                        // branch that resends.
                        totalSent += bytesRead;

                        // Header Layout for Send Packet
                        // 0-7    : File size (long) 
                        // 8-11   : Packet size (int) 1024
                        // 12-19  : Position in File (long)
                        // 20-23  : Data Payload length (int)
                        // 24-31  : total Sent (long)
                        // 32-47  : md5 hash of packet header
                        // 48-63  : md5 hash of data buffer
                        // 64-1024: data buffer

                        BitConverter.GetBytes(fileSize).CopyTo(buffer, 0);
                        // Header fields are written after the read, so each packet describes
                        // exactly the chunk in its payload: offset 12 is where the chunk starts,
                        // offset 24 where it ends. Example: the first packet has position 0,
                        // length 960, total 960.
                        BitConverter.GetBytes(pktSize).CopyTo(buffer, 8);
                        BitConverter.GetBytes(progress).CopyTo(buffer, 12);
                        BitConverter.GetBytes(bytesRead).CopyTo(buffer, 20);
                        BitConverter.GetBytes(totalSent).CopyTo(buffer, 24);
                        // The header hash covers bytes 0-31 and is computed before either hash is
                        // placed in bytes 32-63, so neither hash covers itself; the receiver
                        // hashes the same ranges.
                        var hashHeader = md5.ComputeHash(buffer, 0, 32);
                        var hashData = md5.ComputeHash(buffer, 64, bytesRead);
                        hashHeader.CopyTo(buffer, 32);
                        // The whole buffer is sent even after a short final read; the receiver
                        // uses the length at bytes 20-23 and ignores the leftover bytes after it.
                        hashData.CopyTo(buffer, 48);

                        // Send 1024 packet
                        clientSock.Send(buffer);

                        // Receive Packet (256b)
                        try
                        {
                            // Waits up to 5 seconds for the reply; a timeout throws into the inner
                            // catch, which rewinds and resends.
                            clientSock.ReceiveTimeout = 5000;
                            clientSock.Receive(rbuffer);
                            // Header Layout for Receive Packet
                            // 0-7    : Resend position in File  (long)
                            // 8-11   : Packet size (int) 1024
                            // 12-19  : Resend Position in file (long)
                            // 20-23  : Packet Status Flag --> 123 for resend, 0 for OK, 401 for resend
                            // 24-39  : md5 hash of packet header
                            // 40-255 : empty
                            byte[] receivedHash = new byte[16];
                            // The reply carries an MD5 of its bytes 0-23 at bytes 24-39;
                            // recomputing it detects a damaged reply. Bytes 0-7 echo the confirmed
                            // start position, 12-19 hold the receiver's total, and 20-23 the
                            // status.
                            Array.Copy(rbuffer, 24, receivedHash, 0, 16);
                            var computedHash = md5.ComputeHash(rbuffer, 0, 24);
                            var receivedHash_String = BitConverter.ToString(receivedHash);
                            var computedHash_String = BitConverter.ToString(computedHash);
                            long resendPos = BitConverter.ToInt64(rbuffer, 0);
                            var rbytesRead = BitConverter.ToInt64(rbuffer, 12);
                            var errorCode = BitConverter.ToInt32(rbuffer, 20); //Status Code

                            // A damaged reply is treated like a damaged packet: the size shrinks
                            // and totalSent rewinds, while progress is unchanged so the same
                            // offset is read again.
                            if (comp.Compare(receivedHash_String,computedHash_String)!=0) // Detected Corrupted Packet
                            {
                                if (pktSize > 1024)
                                {
                                    pktSize -= pktSize / 5; 
                                }
                                buffer = new byte[pktSize];
                                dataLength = buffer.Length - 64;
                                totalSent -= bytesRead;
                            }
                            else if (errorCode == 123) 
                            {
                                // Status 123 means the receiver expected a different offset; its
                                // bytes 12-19 hold how many bytes it has written, and sending
                                // resumes from there. The subtraction is overwritten at once,
                                // leaving totalSent equal to progress.
                                progress = rbytesRead;
                                totalSent -= bytesRead; totalSent = progress;
                            }
                            else if(errorCode == 401)
                            {
                                // Status 401 means the receiver found the header or payload hash
                                // wrong, or the sizes out of range; the size shrinks and the same
                                // offset is sent again.
                                if (pktSize > 1024)
                                {
                                    pktSize -= pktSize / 5;
                                }
                                buffer = new byte[pktSize];
                                dataLength = buffer.Length - 64;
                                totalSent -= bytesRead;
                            }
                            else
                            {
                                // Status 0 advances only when the echoed start position matches
                                // the chunk just sent.
                                if (progress == resendPos)
                                {
                                    // All bytes are confirmed once totalSent reaches fileSize, so
                                    // the loop ends without another read.
                                    if (totalSent == fileSize) break;
                                    //increment packet size if below size.
                                    if (pktSize + pktSize / 10 < 1024 * 1024 * 2) { pktSize += pktSize / 10; }
                                    // 1024 * 1024 * 2 is 2097152 bytes; growth stops before a
                                    // packet reaches it, well inside the receiver's 10 MiB buffer.
                                    buffer = new byte[pktSize];
                                    dataLength = buffer.Length - 64;
                                    // The next chunk starts where this one ended.
                                    progress = totalSent;
                                    counter += 1;
                                }
                            }
                            // Seeking to progress makes the next Read either repeat the current
                            // chunk or continue after it, depending on the branch that ran.
                            reader.BaseStream.Seek(progress, SeekOrigin.Begin);  //Seek to last sent packets position
                            // Example: 480000 of 960000 bytes gives 50 percent; the cast truncates
                            // any fraction.
                            decimal percentage = (decimal)totalSent / (decimal)fileSize * 100;
                            cloneStatus = "Transfering DualShield Installation: (" + (int)percentage + "%)";
                            if (totalSent >= fileSize) break;//Completed successfully - With one last out of bounds progress indicator, exit loop
                        }
                        catch (Exception)
                        {
                            // Any failure while waiting for or reading the reply rewinds to the
                            // start of the current chunk; there is no retry limit, and the counter
                            // only numbers the log lines.
                            noConnectionCounter += 1;
                            WriteLog("No Connection Received for 5 Seconds - Retry:" + noConnectionCounter.ToString());
                            totalSent -= bytesRead;
                            progress = totalSent; //Rollback position, attempt resend
                        }
                    }
                }
            }
            catch (Exception ex) // Catch any other index or runtime exceptions
            {
                // Connection, file and send failures end the transfer; the logged sizes show the
                // state it stopped in.
                WriteLog("Failure Sending .zip: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                WriteLog("BytesRead: " + bytesRead);
                WriteLog("PacketSize: " + pktSize);
                WriteLog("Payload: " + dataLength);
                // Connected tells whether the failure came after the connection was made, which
                // chooses between the two error texts.
                if (clientSock.Connected)
                {
                    try
                    {
                        clientSock.Close();
                    }
                    catch (Exception exc)
                    {
                        WriteLog("ERROR: Could not Close Socket after Failed Sending " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                    }
                    cloneStatus = "ERROR: Failure during sending, see log for more detail.";
                }
                else
                {

                    cloneStatus = "ERROR: Failed to Connect to " + ip;
                }
                // Close connection and return false.
                sending = false;
                return false;
            }
            // Send complete without errors
            clientSock.Close();
            cloneStatus = "Finished Sending DualShield";
            sending = false;
            return true;
        }

        /// <summary>
        /// Receives one file from a single sender on port 8098 into DSPackage.zip, answering each
        /// packet with a 256-byte reply. A packet is written only when both hashes match and it
        /// starts exactly where the file currently ends; otherwise the reply asks for a resend. On
        /// success the archive is checked with ZipFile.CheckZip; on failure the sockets are closed
        /// and the partial file is deleted.
        /// </summary>
        public static void listenThread()
        {
            // Set on the worker thread itself; startListen reads it to refuse a second listener.
            listeningForFile = true;
            //Variables to keep track of data integrity on packet.
            long transferSize = 0;
            int pktSize = 0;
            int dataLength = 0;
            try
            {
                IPEndPoint ipLocalEndPoint = new IPEndPoint(IPAddress.Any, 8098);
                serverSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                // ReuseAddress lets the port be bound again soon after a previous listener on it
                // has closed.
                serverSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                serverSock.Bind(ipLocalEndPoint);
                WriteLog("Started Listening on Port 8098");
                WriteLog("Clone: Start Listen");
                // Backlog 0 and a single Accept: only the first sender to connect is served, and
                // Accept blocks this thread until it arrives.
                serverSock.Listen(0);
                clientSock = serverSock.Accept(); // Accept connection
                clientSock.Blocking = true;
                WriteLog("Clone: Client Connection Established: " + clientSock.RemoteEndPoint.ToString());
                // The old package is deleted so the Append-mode writer below starts with an empty
                // file.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip"))
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip");
                }
                bWrite = new BinaryWriter(File.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DSPackage.zip"), FileMode.Append));
                WriteLog("Clone: Start Receive ");
                // 10485760 bytes is 10 MiB, above the under-2 MiB packets the sender builds and
                // the upper bound used by the sanity check below.
                byte[] buffer = new byte[10485760];
                byte[] sentbuffer = new byte[256];
                ReceivePacket(clientSock, buffer); // Recieve first packet and signal
                // transferSize, the loop's end condition, comes from bytes 0-7 of the first
                // packet. If the sender closes before sending anything the buffer is still zero,
                // transferSize is 0, the loop never runs and an empty file is left.
                transferSize = BitConverter.ToInt64(buffer, 0);
                // Header Layout for Receive Packet
                // 0-7    : File size (long)
                // 8-11   : Packet size (int) 1024
                // 12-19  : Position in File (long)
                // 20-23  : Data Payload length (int)
                // 24-31  : total Recieved (long)
                // 32-47  : md5 hash of packet header
                // 48-63  : md5 hash of data buffer
                // 64-1024: data buffer

                // Packet layout for Sending
                // 0-7    : Position in File (resend in case of corruption or misorder packets) (long)
                // 8-11   : Data Payload length (int)
                // 12-19  : Position in File (long)
                // 20-23  : Packet Status Flag --> 123 for resend, 0 for OK, 401 for resend
                // 24-39  : md5 hash of packet header
                // 40-255 : empty
                byte[] pHeaderHash = new byte[16];
                byte[] dataHash = new byte[16];
                byte[] computedPHeader = new byte[16];
                MD5 md5 = MD5.Create();
                string pHeaderHash_String = "";
                string dataHash_String = "";
                string computedPHeader_String = "";
                string bufferHash_String = "";
                StringComparer comp = StringComparer.OrdinalIgnoreCase;//Header Hash Comparer
                long bufferRPos = 0;//Position in buffer - Receive
                long pktProgress = 0; // for server responses, 
                int counter = 1;//Progress counter, debugging purposes
                // pkt_Expect is the start offset the current packet claims, bufferRPos its stated
                // end offset, and pktProgress the bytes written so far.
                long pkt_Expect = 1;
                bool badChksum = false;
                int recAttempts = 0;
                // Loops until the written byte count reaches the expected size; each pass handles
                // the packet currently in buffer.
                while (pktProgress < transferSize) // while packet is received fully
                {
                    pktSize = BitConverter.ToInt32(buffer, 8); // Check Packet size
                    pkt_Expect = BitConverter.ToInt64(buffer, 12); // Check Packet location in file
                    dataLength = BitConverter.ToInt32(buffer, 20); // Check Data payload size
                    bufferRPos = BitConverter.ToInt64(buffer, 24); // Check bytes recieved up until now
                    Array.Copy(buffer, 32, pHeaderHash, 0, 16); // Extract packet header hash 
                    Array.Copy(buffer, 48, dataHash, 0, 16); // Extract packet data hash

                    // Sanity checks before hashing
                    if (pktSize < 0 || dataLength < 0 || pktSize > 10485760 || dataLength > 10485696)
                    {
                        // Out-of-range sizes skip hashing altogether: 10485696 is the
                        // 10485760-byte buffer minus the 64-byte header, so hashing dataLength
                        // bytes from offset 64 cannot run past the buffer.
                        badChksum = true;
                    }
                    else
                    {
                        // Calculate packet header and data hash checksums
                        computedPHeader = md5.ComputeHash(buffer, 0, 32);
                        // Both hashes are taken over the ranges the sender hashed: header bytes
                        // 0-31 and dataLength payload bytes from offset 64.
                        var bufferHash = md5.ComputeHash(buffer, 64, dataLength); // from 64 to end of payload
                        // Convert to readable strings for comparison
                        pHeaderHash_String = BitConverter.ToString(pHeaderHash);
                        computedPHeader_String = BitConverter.ToString(computedPHeader);
                        dataHash_String = BitConverter.ToString(dataHash);
                        bufferHash_String = BitConverter.ToString(bufferHash);



                    }

                    //Compare sanity checks and verified packet integrity
                    if (badChksum)//If False, packet data is bad, request resend
                    {
                        //Send response (256 bytes) - 'Please Send this transfer again' response
                        // Header Layout for Send Packet
                        // 0-7    : Resend position in File (long)
                        // 8-11   : Packet size (int) 1024
                        // 12-19  : Resend Position in file (long)
                        // 20-23  : Packet Status Flag --> 123 for resend, 0 for OK, 401 for resend
                        // 24-39  : md5 hash of packet header
                        // 40-255 : empty
                        sentbuffer = new byte[256];
                        // Status 401 with every other field zero; the sender reacts by shrinking
                        // its packet and resending from its current offset.
                        BitConverter.GetBytes(401).CopyTo(sentbuffer, 20); // ReSend Trigger
                        // The reply's own hash covers bytes 0-23 so the sender can tell a damaged
                        // reply from a real one.
                        md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24); // For other side to validate
                        clientSock.Send(sentbuffer); // Send Response
                        // Cleared so the next packet is judged on its own.
                        badChksum = false;
                    }
                    else if (comp.Compare(pHeaderHash_String, computedPHeader_String) == 0 && comp.Compare(dataHash_String, bufferHash_String)==0)
                    {
                        // A packet is written only if its start plus its length equals its stated
                        // end and the bytes written so far plus its length give the same end.
                        // Example: after 960 bytes, a packet at 960 with 1062 bytes ending at 2022
                        // is written; a repeat of the packet at 0 ends at 960, fails, and gets a
                        // 123 reply.
                        if (pkt_Expect + dataLength == bufferRPos && pktProgress + dataLength == bufferRPos)//Packet integrity verified, Can write to file
                        {                                                                                          //AND checked with previously written sequence numbers
                            // transferSize is refreshed from each accepted packet.
                            transferSize = BitConverter.ToInt64(buffer, 0);//0-7 : Filesize
                            // Only the payload is written; the header never reaches the file.
                            bWrite.Write(buffer, 64, dataLength); // Write to file
                            pktProgress += dataLength; // Increment Sequence number
                            counter += 1; // Progress counter
                            // Response header composition (256 bytes)
                            // 0-7    : Position in File of the received packet (long)
                            // 8-11   : Data Payload length (int)
                            // 12-19  : Total received (long)
                            // 20-23  : Packet Status Flag --> 123 for resend, 0 for OK, 401 for resend
                            // 24-39  : md5 hash of packet header
                            sentbuffer = new byte[256];
                            // The confirmation echoes the start position at bytes 0-7, which the
                            // sender compares with its own offset before advancing.
                            BitConverter.GetBytes(pkt_Expect).CopyTo(sentbuffer, 0);
                            BitConverter.GetBytes(dataLength).CopyTo(sentbuffer, 8);
                            BitConverter.GetBytes(bufferRPos).CopyTo(sentbuffer, 12);
                            BitConverter.GetBytes(0).CopyTo(sentbuffer, 20); //Send OK
                            md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24);
                            clientSock.Send(sentbuffer); // Send Response
                            // The last confirmation is sent before leaving, so the sender receives
                            // status 0 for its final chunk and stops too.
                            if (pktProgress >= transferSize) break; // Reached end of transfer, received full copy
                        }
                        else
                        {
                            //Misordered Packet request resend
                            // Header Layout for Send Packet
                            // 0-7    : Resend position in File (long)
                            // 8-11   : Packet size (int) 1024
                            // 12-19  : Resend Position in file (long)
                            // 20-23  : Packet Status Flag --> 123 for resend, 0 for OK, 401 for resend
                            // 24-39  : md5 hash of packet header
                            // 40-255 : empty
                            sentbuffer = new byte[256];
                            // Status 123 carries the written byte count at bytes 12-19, the offset
                            // the sender restarts from.
                            BitConverter.GetBytes(pktProgress).CopyTo(sentbuffer, 12); //Send current sequence position for resend
                            BitConverter.GetBytes(123).CopyTo(sentbuffer, 20); // ReSend 
                            md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24);
                            clientSock.Send(sentbuffer); // Send Response
                        }
                    }
                    else
                    {
                        //response for packet with mismatched checksum
                        sentbuffer = new byte[256];
                        // Hash mismatch: status 401 asks for the same chunk again, which the
                        // sender sends in a smaller packet when it is above 1024 bytes.
                        BitConverter.GetBytes(pktProgress).CopyTo(sentbuffer, 12); //Send current sequence position for resend
                        BitConverter.GetBytes(401).CopyTo(sentbuffer, 20); // ReSend 
                        md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24);
                        clientSock.Send(sentbuffer); // Send Response
                    }
                    try
                    {
                        // A 10-second timeout is logged and the loop goes on; if nothing arrived,
                        // buffer still holds the last packet, which, if it was written, now fails
                        // the position check, and the 123 reply points the sender at the current
                        // end of file.
                        clientSock.ReceiveTimeout = 10000;
                        ReceivePacket(clientSock, buffer);//Attempt to receive next packet, with a 10 second hold
                    }
                    catch (Exception)
                    {
                        recAttempts += 1;
                        WriteLog("No Connection Received for 10 Seconds - Retry:" + recAttempts.ToString());
                    }
                }
            }
            catch (Exception exc) // Catch any other exceptions 
            {
                // Any other failure, such as Bind on a busy port or a send on a closed connection,
                // ends the receive: each resource is closed in its own try so one failing close
                // does not stop the rest, and the partial package is deleted.
                WriteLog("Error During Receive: " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                WriteLog("DataLength: " + dataLength);
                WriteLog("PacketSize: " + pktSize);
                try
                {
                    bWrite.Close();
                }
                catch (Exception) { }
                try
                {
                    clientSock.Close();
                }
                catch (Exception) { }
                try
                {
                    serverSock.Close();
                }
                catch (Exception) { }
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip"))
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip");
                }
                listeningForFile = false; //Cancel Listening
                return;
            }
            //Successfully Cloned Receive
            WriteLog("Clone: End Receive ");
            // The writer is closed first so every byte is on disk before CheckZip reads the
            // archive.
            bWrite.Close();
            clientSock.Close();
            serverSock.Close();
            listeningForFile = false; //Cancel Listening
            WriteLog("Stopped Listening on Port 8098");
            // Run zip tester
            if (!ZipFile.CheckZip(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip"))
            {
                // CheckZip tests the archive structure; the result only changes cloneStatus.
                cloneStatus = "Zip File Corruption Detected, Requesting Resend..";
            }
            else
            {
                cloneStatus = "Zip File Verified";
            }
            listeningForFile = false; 
        }

        // A packet can reach the socket in several parts: reads on until the whole packet, its size at
        // bytes 8-11 of its header, is in the buffer, or the sender stops.
        private static void ReceivePacket(Socket socket, byte[] buffer)
        {
            // One Receive may return only part of a packet. Because the sender waits for each
            // reply before sending again, only one packet is in flight, so reading up to its
            // declared size never takes bytes of the next one.
            int received = socket.Receive(buffer);
            int size;
            // Until 12 bytes are in, the length field at bytes 8-11 is incomplete, so 12 is the
            // target; after that it is the declared size capped at the buffer length. Example:
            // declared 1126 with 700 received asks for 426 more. A zero read, or a declared size
            // not above the bytes held, ends the loop.
            while (received > 0 && received < (size = received < 12 ? 12 : Math.Min(BitConverter.ToInt32(buffer, 8), buffer.Length)))
            {
                int more = socket.Receive(buffer, received, size - received, SocketFlags.None);
                // Zero bytes means the peer closed the connection.
                if (more == 0) break;
                received += more;
            }
        }

        /// <summary>
        /// Starts listenThread on a new thread and returns true, or logs and returns false when
        /// listeningForFile is already set; the flag is set by the new thread itself, not here.
        /// </summary>
        public static bool startListen()
        {
            if (!listeningForFile)
            {
                listeningThread = new Thread(() => { listenThread(); });
                listeningThread.Start();

                return true;
            }
            else
            {
                WriteLog("Already Listening");
                return false;
            }
        }


        /// <summary>
        /// Checks that ip accepts connections on port 8098: connects with the same 5-second poll as
        /// the clone sender and closes at once without sending data. It reuses clientSock,
        /// replacing any socket held there.
        /// </summary>
        public static bool testSending(string ip)
        {
            try
            {
                clientSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                // These timeouts apply only to sends and receives, and this test performs neither;
                // the connect wait is the polling loop below.
                clientSock.SendTimeout = 5000;
                clientSock.ReceiveTimeout = 5000;
                WriteLog("Attempt Test Connection to: " + ip);
                clientSock.BeginConnect(ip, 8098, null, null);
                int tmp = 0;
                while (true)
                {
                    //Wait no more than 5 seconds to establish connection, if not, report back connection timed out.
                    tmp += 100;
                    System.Threading.Thread.Sleep(100);
                    if (clientSock.Connected)
                    {
                        break;
                    }
                    if (tmp >= 5000)
                    {
                        WriteLog("Failed Test Connection to " + ip);
                        clientSock.Close();
                        return false;
                    }
                }
                WriteLog("Test Connection Established to " + ip);
                clientSock.Close();
                return true;
            }
            catch (Exception exc)
            {
                WriteLog("Error During Test Send: " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Waits up to about 10 seconds for any connection on port 8098, sets testReceive and
        /// returns true when one arrives; the listening socket is closed either way. Socket errors,
        /// such as the port already being bound, are logged and return false.
        /// </summary>
        public static bool testReceiveThread()
        {
            try
            {
                IPEndPoint ipLocalEndPoint = new IPEndPoint(IPAddress.Any, 8098);
                Socket tempServerSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                tempServerSock.Bind(ipLocalEndPoint);
                tempServerSock.Listen(0);
                SocketAsyncEventArgs e = new SocketAsyncEventArgs();
                tempServerSock.AcceptAsync(e);

                int waitCounter = 0;
                // AcceptSocket stays null until the accept completes, so the null-conditional
                // comparison keeps looping until a connected socket appears.
                while (e.AcceptSocket?.Connected != true) //Wait 10 seconds for connection, or cancel
                {
                    waitCounter += 100;
                    System.Threading.Thread.Sleep(100);
                    // The limit is checked after sleeping and trips on the 101st poll, about 10.1
                    // seconds in.
                    if (waitCounter > 10000)
                    {
                        tempServerSock.Close();
                        return false;
                    }
                }
                testReceive = true;
                tempServerSock.Close();
                return true;
            }
            catch (Exception exc)
            {
                WriteLog("Failed to Receive Test: " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                return false;
            }

        }

        /// <summary>
        /// Extracts DSPackage.zip from the application folder into customPath when custom is true,
        /// or otherwise into a fixed folder under Program Files, publishing progress in
        /// cloneStatus. Returns false when the package is missing or extraction throws.
        /// </summary>
        public static bool unpackDualShield(bool custom, string customPath)
        {
            try
            {
                string dsPath;
                if (custom)
                {
                    dsPath = customPath;
                }
                else
                {
                    // The Program Files path comes from this process's programfiles environment
                    // variable.
                    dsPath = Environment.GetEnvironmentVariable("programfiles") + "\\Ralmefen DualShield";
                }
                if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip"))
                {
                    cloneStatus = "ERROR: Clone Zip not found or not accessable";
                    return false;
                }
                // The using closes the archive after extraction, so the package file is not left
                // open.
                using (ZipFile unpkg = ZipFile.Read(AppDomain.CurrentDomain.BaseDirectory + "\\DSPackage.zip"))
                {
                    // Extract Archive
                    unpkg.ExtractProgress += (o, args) =>
                    {
                        // Same percentage calculation as when zipping, driven by extracted
                        // entries; errors in it are ignored.
                        if (args.EntriesExtracted != 0)
                        {
                            try
                            {
                                decimal extracted = args.EntriesExtracted * 100;
                                decimal total = args.EntriesTotal * 100;
                                zipPercentage = (int)((extracted / total) * 100);
                                cloneStatus = "Unpacking DualShield (" + zipPercentage + "%) Files: " + args.EntriesExtracted + "/" + args.EntriesTotal;
                            }
                            catch (Exception) { }
                        }
                    };
                    // ExtractAll keeps the archive's relative paths, so the tree lands under
                    // dsPath laid out as it was under the source's install folder.
                    unpkg.ExtractAll(dsPath);
                }
            }
            catch (Exception ex)
            {
                cloneStatus = "ERROR: Failed to Unpack DSPackage.zip";
                WriteLog("Error Unpacking Clone: " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                return false;
            }
            cloneStatus = "Unpacked DualShield";
            return true;
        }

        /// <summary>
        /// Turns an extracted installation at customPath into a registered one: strips replication
        /// settings from das.ini, detects the Tomcat launcher, writes Procrun service parameters,
        /// creates the application and MySQL services, clears UUID files, writes a desktop shortcut
        /// and a hosts entry, then saves settings and starts MySQL. Returns false if anything
        /// outside the guarded das.ini and shortcut steps throws.
        /// </summary>
        public static bool deployClone(int jvmms, int jvmmx, bool custom, string customPath, string ipAddress, string[] options)
        {
            try
            {
                // The target is customPath whatever custom says; when it has no mysql folder the
                // database counts as custom, which skips the das.ini edit and the MySQL registry
                // keys below.
                string dsPath = customPath;
                // read and save server.xml settings
                // test mysql installation status
                LocalMonitor.isCustomMySQL = !Directory.Exists(dsPath+"\\mysql");

                var oldServerXMLPath = dsPath + "\\tomcat\\conf\\server.xml";
                WriteLog("Parsing old Server.XML");
                // server.xml is parsed here, before the deployment steps, and again once they have
                // run.
                LocalMonitor.parseServerXML(oldServerXMLPath);

                // Delete ALL database variables effecting the das.ini file if we are using the regular dualshield MySQL install
                try
                {
                    if (!LocalMonitor.isCustomMySQL)
                    {
                        var dasIniPath = dsPath + "\\mysql\\das.ini";
                        StreamReader file = new StreamReader(dasIniPath);
                        // Save das.ini settings
                        string allEntries = "";
                        // read the whole file.
                        string line = file.ReadLine();
                        // Lines containing any listed key anywhere, ignoring case, are dropped, so
                        // a commented-out log-bin line or a log-bin-index line goes too; all other
                        // lines keep their order.
                        while (line != null)
                        {
                            // If we do not find our targeted values save them
                            // The table_lock_wait_timeout setting is important for the database migration script, do not leave out
                            if (!line.ToLower().Contains("server-id") && !line.ToLower().Contains("replicate-same-server-id") && !line.ToLower().Contains("auto-increment-increment")
                                && !line.ToLower().Contains("auto-increment-offset") && !line.ToLower().Contains("replicate-do-db") && !line.ToLower().Contains("log-bin")
                                && !line.ToLower().Contains("binlog-do-db") && !line.ToLower().Contains("relay-log-info-repository")
                                && !line.ToLower().Contains("master-info-repository"))
                            {
                                // Lines are rejoined with \n; splitting that text leaves one empty
                                // string after the last line, so the rewritten file ends with an
                                // extra blank line.
                                allEntries += line + "\n"; //save to local string
                            }
                            line = file.ReadLine(); //read next line, return null if empty
                        }
                        file.Close();
                        string[] tempAllEntries = allEntries.Split('\n');
                        File.WriteAllLines(dasIniPath, tempAllEntries); //Write back all the saved settings into das.ini
                        WriteLog("Saved new das.ini");
                    }
                }
                catch (Exception exc)
                {
                    // A failure here is logged and the deployment continues.
                    WriteLog("Error Deploying Clone: " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                }
                // Check for Correct Tomcat service
                string tomcatService;
                // Launchers are probed in the order 8, 7, 6, 9 and the first one found names the
                // service executable; if none exists the method returns false before touching the
                // registry.
                if (File.Exists(dsPath + "\\tomcat\\bin\\tomcat8.exe"))
                {
                    tomcatService = "tomcat8";
                }
                else if (File.Exists(dsPath + "\\tomcat\\bin\\tomcat7.exe"))
                {
                    tomcatService = "tomcat7";
                }
                else if (File.Exists(dsPath + "\\tomcat\\bin\\tomcat6.exe"))
                {
                    tomcatService = "tomcat6";
                }
                else if (File.Exists(dsPath + "\\tomcat\\bin\\tomcat9.exe"))
                {
                    tomcatService = "tomcat9";
                }
                else
                {
                    cloneStatus = "Error: Tomcat version could not be detected.";
                    return false;
                }
                cloneStatus = "Creating Registry Keys for DualShield";
                //Create DualShield Registry Items
                RegistryKey reg;
                // Procrun service launchers read their Java, Log, Start and Stop settings from the
                // Parameters key built here under the 32-bit registry view; OpenSubKey returns
                // null when a key is missing, and the chained call then throws into the outer
                // catch.
                reg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("Wow6432Node", true).CreateSubKey("Apache Software Foundation", true);
                reg = reg.CreateSubKey("Procrun 2.0", true);
                reg = reg.CreateSubKey("DualShield", true);
                reg = reg.CreateSubKey("Parameters", true);
                RegistryKey regJvm;//First Parameter Key
                regJvm = reg.CreateSubKey("Java", true);
                // The classpath lists bootstrap.jar and tomcat-juli.jar separated by a semicolon;
                // Jvm points at the jvm.dll of the JRE inside the installation.
                regJvm.SetValue("Classpath", dsPath + "\\tomcat\\bin\\bootstrap.jar;" +
                    dsPath + "\\tomcat\\bin\\tomcat-juli.jar", RegistryValueKind.String);
                regJvm.SetValue("Jvm", dsPath + "\\jre\\bin\\server\\jvm.dll", RegistryValueKind.String);
                regJvm.SetValue("JvmMs", jvmms, RegistryValueKind.DWord);
                regJvm.SetValue("JvmMx", jvmmx, RegistryValueKind.DWord);
                // options is stored as REG_MULTI_SZ, one JVM option per array element.
                regJvm.SetValue("Options", options, RegistryValueKind.MultiString);
                regJvm.Close();
                RegistryKey regLog;
                regLog = reg.CreateSubKey("Log", true);
                regLog.SetValue("Path", dsPath + "\\tomcat\\logs", RegistryValueKind.String);
                regLog.SetValue("StdError", "auto", RegistryValueKind.String);
                regLog.SetValue("StdOutput", "auto", RegistryValueKind.String);
                regLog.Close();
                RegistryKey regStart;
                regStart = reg.CreateSubKey("Start", true);
                // Start and Stop both run the Bootstrap class inside the JVM, differing only in
                // the start or stop argument.
                regStart.SetValue("Class", "org.apache.catalina.startup.Bootstrap", RegistryValueKind.String);
                regStart.SetValue("Mode", "jvm", RegistryValueKind.String);
                String[] @params = { "start" };
                regStart.SetValue("Params", @params, RegistryValueKind.MultiString);
                regStart.SetValue("WorkingPath", dsPath + "\\tomcat", RegistryValueKind.String);
                regStart.Close();
                RegistryKey regStop;
                regStop = reg.CreateSubKey("Stop", true);
                regStop.SetValue("Class", "org.apache.catalina.startup.Bootstrap", RegistryValueKind.String);
                regStop.SetValue("Mode", "jvm", RegistryValueKind.String);
                String[] params2 = { "stop" };
                regStop.SetValue("Params", params2, RegistryValueKind.MultiString);
                regStop.SetValue("WorkingPath", dsPath + "\\tomcat", RegistryValueKind.String);
                regStop.Close();
                //Create DualShield Service using SC command
                Process pro = new Process();
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.FileName = "sc.exe";
                pro.StartInfo.Arguments = @"create ""DualShield"" binPath=""" + dsPath + "\\tomcat\\bin\\" + tomcatService + @".exe""";
                pro.StartInfo.UseShellExecute = false;
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.RedirectStandardInput = false;
                pro.StartInfo.RedirectStandardError = true;
                pro.Start();
                pro.StandardOutput.ReadToEnd(); // prevents deadlock with output as we recieve it all at once at the end...
                pro.StandardError.ReadToEnd();
                pro.WaitForExit();
                //Create DualShield Uninstaller
                reg = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("Microsoft", true).OpenSubKey("Windows", true).OpenSubKey("CurrentVersion", true).OpenSubKey("Uninstall", true);
                RegistryKey uninstKey;
                uninstKey = reg.CreateSubKey("DualShield", true);
                uninstKey.SetValue("Copyright", "Copyright (c) Ralmefen Security. All Rights Reserved", RegistryValueKind.String);
                uninstKey.SetValue("DisplayName", "Ralmefen DualShield Authentication Platform", RegistryValueKind.String);
                uninstKey.SetValue("Publisher", "Ralmefen Security", RegistryValueKind.String);
                uninstKey.SetValue("UninstallString", dsPath.Replace("\\\\", "\\") + @"\Uninstaller\RemoveDualShield.exe", RegistryValueKind.String);
                uninstKey.SetValue("URLInfoAbout", "http://support.ralmefensecurity.com", RegistryValueKind.String);
                uninstKey.Close();
                //Register DualShield as a service
                reg = Registry.LocalMachine.OpenSubKey("SYSTEM", true).OpenSubKey("CurrentControlSet", true).OpenSubKey("Services", true);
                RegistryKey regDS;
                regDS = reg.CreateSubKey("DualShield", true);
                // The application service is registered as depending on the MySQL service.
                regDS.SetValue("DependOnService", "MySQL(DUAL)", RegistryValueKind.String);
                regDS.SetValue("Description", "Dualshield Authentication Server - http://www.ralmefensecurity.com/", RegistryValueKind.String);
                regDS.SetValue("DisplayName", "DualShield Server", RegistryValueKind.String);
                regDS.SetValue("ErrorControl", "1", RegistryValueKind.DWord);
                // The launcher is started with //RS// and the service name, Procrun's
                // run-as-service form.
                regDS.SetValue("ImagePath", "\"" + dsPath + "\\tomcat\\bin\\" + tomcatService + @".exe"" //RS//DualShield", RegistryValueKind.ExpandString);
                regDS.SetValue("ObjectName", "LocalSystem", RegistryValueKind.String);
                // Start 2 is automatic start and Type 16 an own-process service; SetValue converts
                // the strings to DWORDs.
                regDS.SetValue("Start", "2", RegistryValueKind.DWord);
                regDS.SetValue("Type", "16", RegistryValueKind.DWord);
                // An empty Parameters subkey is created under the service key.
                regDS.CreateSubKey("Parameters", true);
                regDS.Close();
                // A second sc.exe create registers the MySQL service name, even when the database
                // is custom; for the database inside the installation its ImagePath is overwritten
                // in the registry just below.
                pro.StartInfo.Arguments = @"create ""MySQL(DUAL)"" binPath=""dummy.exe""";
                pro.Start();
                pro.StandardOutput.ReadToEnd(); // prevents deadlock with output as we recieve it all at once at the end...
                pro.StandardError.ReadToEnd();
                //add mysql service to dualshield dependencies
                pro.WaitForExit();
                //Create DualShield MySQL service
                const string mysqlServiceName = "MySQL(DUAL)";
                if (!LocalMonitor.isCustomMySQL)
                {
                    cloneStatus = "Creating Registry Keys for MySQL";
                    RegistryKey regCreateDualService;
                    regCreateDualService = reg.CreateSubKey(mysqlServiceName, true);
                    regCreateDualService.SetValue("DisplayName", "MySQL(Dual)", RegistryValueKind.String);
                    regCreateDualService.SetValue("ErrorControl", "1", RegistryValueKind.DWord);
                    // mysqld starts with das.ini as its defaults file and the service name as its
                    // last argument.
                    regCreateDualService.SetValue("ImagePath", "\"" + dsPath + "\\mysql\\bin\\mysqld\" --defaults-file=\"" + dsPath + @"\mysql\das.ini"" MySQL(DUAL)", RegistryValueKind.ExpandString);
                    regCreateDualService.SetValue("ObjectName", "LocalSystem", RegistryValueKind.String);
                    regCreateDualService.SetValue("Start", "2", RegistryValueKind.DWord);
                    regCreateDualService.SetValue("Type", "16", RegistryValueKind.DWord);
                    regCreateDualService.Close();
                }
                else
                {
                    WriteLog("Custom MySQL Detected, not creating registry entries..");
                }
                reg.Close();
                cloneStatus = "Registered DualShield Successfully";
                //If clustering information exists remove it
                if (File.Exists(dsPath + "\\mysql\\data\\auto.cnf"))
                {
                    // auto.cnf holds the MySQL server UUID; removing it makes the clone generate
                    // its own on first start instead of sharing the source's.
                    File.Delete(dsPath + "\\mysql\\data\\auto.cnf");
                    WriteLog("Removed auto.cnf file after deploying clone to avoid uuid conflict");
                }
                //If server-uuid exists, remove it
                if (File.Exists(dsPath + @"\config\server-uuid"))
                {
                    // The application's own server-uuid file is removed so the clone does not
                    // share the source's identifier either.
                    File.Delete(dsPath + @"\config\server-uuid");
                    WriteLog("Removed DualShield server-uuid file to avoid uuid conflict");
                }
                //Update new Path
                LocalMonitor.path_DualShield = dsPath + "\\tomcat";
                LocalMonitor.getDualShieldVersion();
                //Create Shortcut on users desktop
                try
                {
                    // Written to the public desktop, replacing any shortcut already there.
                    string shortcutPath = @"C:\Users\Public\Desktop\DualShield Management Console.url";
                    if (File.Exists(shortcutPath))
                    {
                        File.Delete(shortcutPath);
                    }
                    StreamWriter sw = new StreamWriter(shortcutPath, true);
                    sw.WriteLine("[InternetShortcut]");
                    // Versions above 599 open the dac path on port 8073, older ones dmc; e.g. 600
                    // gives dac and 599 gives dmc.
                    sw.WriteLine("URL=https://" + LocalMonitor.currentFQDN + (LocalMonitor.dualshield_Version > 599 ? ":8073/dac" : ":8073/dmc"));
                    sw.WriteLine("Icon=" + dsPath + @"\tomcat\webapps\ROOT\favicon.ico");
                    sw.WriteLine("IconIndex=0");
                    sw.WriteLine("HotKey=0");
                    sw.WriteLine("IDList=");
                    sw.WriteLine("IconFile=" + dsPath + @"\tomcat\webapps\ROOT\favicon.ico");
                    sw.Flush();
                    sw.Close();
                }
                catch (Exception exc)
                {
                    WriteLog("Could not write shortcut to desktop: " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                }

                //Put dualshield url entry into host files
                string hostFilePath = Environment.GetEnvironmentVariable("systemroot") + "\\System32\\drivers\\etc\\hosts";
                // hosts is read fully, copied to hosts.backup (overwriting an older backup),
                // deleted and rewritten with a line mapping ipAddress to the current FQDN
                // appended; every deployment appends another such line.
                string[] lines = File.ReadAllLines(hostFilePath);
                File.Copy(hostFilePath, hostFilePath + ".backup", true);
                File.Delete(hostFilePath);
                // File.Create makes a new, empty hosts file; the saved lines are written back in
                // their order before the new entry.
                StreamWriter hostWrite = new StreamWriter(File.Create(hostFilePath));
                foreach (string line in lines)
                {
                    hostWrite.WriteLine(line);
                }
                // The entry starts with a newline, so a blank line separates it from the previous
                // content.
                hostWrite.WriteLine("\n" + ipAddress + "     " + LocalMonitor.currentFQDN);
                hostWrite.Close();
                WriteLog("Updated Hosts file entries");
                // server.xml is parsed again now that the deployment steps are done.
                LocalMonitor.parseServerXML(oldServerXMLPath);

            }
            catch (Exception exc)
            {
                // On failure deploying is cleared and nothing after this point runs: settings are
                // not saved and MySQL is not started.
                WriteLog("Deploy Clone Failed: " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                deploying = false;
                return false;
            }

            // Success path: settings saved, setup rechecked, and the install path set to
            // customPath.
            SaveAll();
            LocalMonitor.checkSetup();
            LocalMonitor.path_DualShield = customPath;

            if (LocalMonitor.service_MySQL == null)
            {
                foreach (ServiceController srv in ServiceController.GetServices())
                {
                    if (srv.ServiceName.ToLower().Equals("mysql(dual)"))
                    {
                        LocalMonitor.service_MySQL = srv;
                        break;
                    }
                }
            }
            // MySQL runs already when a clone is deployed again.
            if (LocalMonitor.service_MySQL.Status != ServiceControllerStatus.Running) LocalMonitor.service_MySQL.Start();
            // MySQL is started only if it was not already running, then polled every 100 ms
            // without a time limit until Running.
            WriteLog("Starting MySQL after completion of cloning process");
            while (!LocalMonitor.service_MySQL.Status.ToString().Equals("Running"))
            {
                System.Threading.Thread.Sleep(100);
                LocalMonitor.service_MySQL.Refresh();
            }
            deploying = false;
            return true;
        }

        //Create a shortcut to the web interface in the application folder
        public static void createShortcut()
        {
            // Writes an Internet shortcut in the application folder to port 8097 on this host,
            // replacing any earlier one; readAll calls it when cfg.xml cannot be read. Failures
            // are only logged.
            try
            {
                string appPath = AppDomain.CurrentDomain.BaseDirectory;
                using (StreamWriter sw = new StreamWriter(@appPath + "DualShield Assistant.url")) {
                    sw.WriteLine("[InternetShortcut]");
                    sw.WriteLine("URL=http://" + Dns.GetHostName() + ":8097");
                    sw.WriteLine("IconIndex=0");
                    // The icon path is quoted so spaces in the application folder survive.
                    sw.WriteLine("IconFile=" + @"""" + appPath + @"web\media\img\icon.ico" + @"""");
                    sw.Flush();
                }
                
            }
            catch(Exception e)
            {
                WriteLog("Error Creating App Folder Shortcut: " + e.Message + " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        //Replace DualShield server-conf paths with new DualShield location
        public static void changeDSPath(string filepath, string oldPath, string newPath)
        {
            // Rewrites filepath, replacing an old install path with newPath on every line that
            // contains it. The old path comes from the last line starting with "keystore" when
            // there is one, otherwise from the oldPath argument; lines holding the path in '/'
            // form are matched too.
            try{
                string[] lines_old = File.ReadAllLines(filepath);
                // The file is deleted and recreated from the lines held in memory.
                File.Delete(filepath);
                StreamWriter FileSave = new StreamWriter(File.Create(filepath));

                //Find old Path from keystore
                foreach (string line in lines_old)
                {
                    // Example: "keystore = C:\\Inst/conf/key.jks" yields "C:\\Inst", the trimmed
                    // text between '=' and the first '/'.
                    if (line.ToLower().StartsWith("keystore"))
                        oldPath = line.Split('=')[1].Split('/')[0].Trim();
                }

                //Replace with new Path
                foreach (string line in lines_old)
                {
                    // Lines holding the exact text are rewritten directly; otherwise the
                    // doubled-backslash form is converted to '/', so C:\\Inst is also found as
                    // C:/Inst.
                    if (line.Contains(oldPath))
                    {
                        FileSave.WriteLine(line.Replace(oldPath, newPath));
                    }
                    else if (line.Contains(oldPath.Replace("\\\\", "/").Replace("\\\\ ", " ")))
                    {
                        FileSave.WriteLine(line.Replace(oldPath.Replace("\\\\", "/").Replace("\\\\ ", " "), newPath));
                    }
                    else
                    {
                        FileSave.WriteLine(line);
                    }
                }
                FileSave.Close();

            }
            catch(Exception e)
            {
                WriteLog("Error Chaning DualShield Path in "+filepath + " : "+e.Message+ " :: " + e.InnerException + " :: " + e.StackTrace);
            }
        }

        //Debug Report
        public static string generateDebugReport()
        {
            //Generate Debug Report 
            string html = "---------- <b>Start Report</b> ----------";
            // Builds an HTML fragment of status lines separated by <br>, read from LocalMonitor
            // and Alert; the values are inserted as they are, without encoding.
            html += "<br>" + DateTime.Now.ToString() + " (UTC: " + DateTime.UtcNow.ToString() + ")";
            html += "<br>Host: " + Dns.GetHostName();
            html += "<br>IP: " + LocalMonitor.local.ip;
            html += "<br>FQDN: " + LocalMonitor.local.fqdn;
            html += "<br><br><b>Services</b> ";
            html += "<br>DualShield: " + LocalMonitor.local.status;
            html += "<br>DualShield Uptime: " + LocalMonitor.local.uptime;
            html += "<br>Version: " + LocalMonitor.dualshield_Version; ;
            html += "<br>Tomcat Version: " + LocalMonitor.tomcat;
            html += "<br>MySQL: " + LocalMonitor.local.status_db;
            html += "<br>MySQL Uptime: " + LocalMonitor.local.uptime_db;
            // The MySQL service object must be set: a null one makes this DisplayName read throw,
            // and nothing in this method catches it.
            html += "<br>Service Name: " + LocalMonitor.service_MySQL.DisplayName;
            html += "<br>Custom MySql: " + LocalMonitor.isCustomMySQL.ToString();
            html += "<br><br><b>Database</b> ";
            html += "<br>Database Name: " + LocalMonitor.db_Name;
            html += "<br>Username: " + LocalMonitor.db_Username;
            html += "<br>Location: " + LocalMonitor.currentDBLoc;
            html += "<br><br><b>Replication</b>";
            html += "<br>Server ID: " + LocalMonitor.serverID;
            html += "<br>No. Servers: " + LocalMonitor.servercount;
            html += "<br>Servers: " + JsonConvert.SerializeObject(LocalMonitor.local.serverIPList);
            html += "<br>Replication Monitoring: " + LocalMonitor.isRunning.ToString();

            // Error details are added only while replication monitoring runs.
            if (LocalMonitor.isRunning) {
                html += "<br><br><b>Monitoring Info</b>";
                html += "<br>Error Count: " + LocalMonitor.local.errorCount.ToString();
                if (LocalMonitor.local.errorCount > 0)
                {
                    // Array.Resize works on the local reference, so the report lists only the
                    // first errorCount entries while LocalMonitor's arrays keep their length.
                    string[] tmpErrors = LocalMonitor.local.errors;
                    Array.Resize(ref tmpErrors, LocalMonitor.local.errorCount);
                    html += "<br>Errors: " + JsonConvert.SerializeObject(tmpErrors);
                    string[] tmpErrorOrigins = LocalMonitor.local.errorOrigin;
                    Array.Resize(ref tmpErrorOrigins, LocalMonitor.local.errorCount);
                    html += "<br>Error Origins: " + JsonConvert.SerializeObject(tmpErrorOrigins);
                }
            }
            html += "<br><br><b>Internals</b>";
            html += "<br>Read Config: " + LocalMonitor.read_Config.ToString();
            html += "<br>Alerts Enabled: " + Alert.isEnabled.ToString();
            html += "<br>Last Alert: " + Alert.lastAlert.ToString();
            html += "<br>Trigger Alert: " + Alert.triggerAlert.ToString();
            html += "<br>Repeat Alert: " + Alert.minutesAlert.ToString();
            html += "<br>---------- <b>End Report</b> ----------";
            return html;
        }






        ///////////////////////////////////////////////////
        //// File Transfer
        //////////////////////////////////////////////////






        //Function that sends a file to another server
        public static bool sendFile(string ip, string filePath, string fileName)
        {
            // Same protocol and retry rules as the clone sender, but for filePath + fileName,
            // using the other socket set and reporting through sendOtherFileStatus;
            // sendingOtherFile is true until it returns.
            sendingOtherFile = true;
            long fileSize = 0;
            int dataLength = 0;
            int pktSize = 0;
            int bytesRead = 0;
            try
            {
                // A new socket replaces whatever otherClientSock held, including one left by
                // listenFileThread.
                otherClientSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                otherClientSock.Blocking = true;
                sendOtherFileStatus = "Connecting to " + ip + " and Sending "+fileName;
                WriteLog("File Send: Attempt Connection to: " + ip);
                otherClientSock.BeginConnect(ip, 8098, null, null);
                int tmp = 0;
                while (true)
                {
                    //Wait no more than 5 seconds to establish connection, if not, report back connection timed out.
                    System.Threading.Thread.Sleep(100);
                    tmp += 100;
                    if (otherClientSock.Connected)
                    {
                        WriteLog("File send: Connected to: " + ip);
                        break;
                    }
                    if (tmp >= 5000)
                    {
                        sendOtherFileStatus = "ERROR: Timed out connecting to " + ip;
                        otherClientSock.Close();
                        sendingOtherFile = false;
                        return false;
                    }
                }
                sendOtherFileStatus = "Connected to " + ip + ", Sending " + fileName;
                pktSize = 1024;
                byte[] buffer = new byte[pktSize];
                byte[] rbuffer = new byte[256];
                // The two parts are joined without a separator, so filePath must end with one,
                // e.g. "C:\backups\" plus "db.zip".
                string filepath = filePath + fileName;
                fileSize = new System.IO.FileInfo(filepath).Length;
                WriteLog("File Send: Loaded " + filepath + " - File size(bytes): " + fileSize);
                dataLength = buffer.Length - 64;//packet size minus header file size;
                MD5 md5 = MD5.Create();
                StringComparer comp = StringComparer.OrdinalIgnoreCase;  //Header hash comparer
                int counter = 1;//Progress counter
                int noConnectionCounter = 0;//No connection counter
                // The file is read in chunks at seek positions chosen by the replies.
                using (BinaryReader reader = new BinaryReader(new FileStream(filepath, FileMode.Open)))
                {
                    long totalSent = 0;
                    long progress = 0;
                    reader.BaseStream.Seek(progress, SeekOrigin.Begin);
                    while ((bytesRead = reader.Read(buffer, 64, dataLength)) > 0)//dataLength, inner data payload max length
                    {

                        // Example: after confirmed payloads of 960 and 1062 bytes, the third
                        // header says position 2022, and totalSent adds that packet's payload to
                        // it.
                        totalSent += bytesRead;
                        BitConverter.GetBytes(fileSize).CopyTo(buffer, 0);
                        BitConverter.GetBytes(pktSize).CopyTo(buffer, 8);
                        BitConverter.GetBytes(progress).CopyTo(buffer, 12);
                        BitConverter.GetBytes(bytesRead).CopyTo(buffer, 20);
                        BitConverter.GetBytes(totalSent).CopyTo(buffer, 24);
                        byte[] hashHeader = md5.ComputeHash(buffer, 0, 32);
                        byte[] hashData = md5.ComputeHash(buffer, 64, bytesRead);
                        hashHeader.CopyTo(buffer, 32);
                        hashData.CopyTo(buffer, 48);
                        // As in the clone sender, the full buffer goes out even after a short
                        // final read.
                        otherClientSock.Send(buffer);//Send Packet
                        try
                        {
                            otherClientSock.ReceiveTimeout = 5000;
                            otherClientSock.Receive(rbuffer);//Receive Packet (256b)
                            byte[] receivedHash = new byte[16];
                            Array.Copy(rbuffer,24,receivedHash, 0, 16);
                            var computedHash = md5.ComputeHash(rbuffer, 0, 24);
                            var receivedHash_String = BitConverter.ToString(receivedHash);
                            var computedHash_String = BitConverter.ToString(computedHash);
                            var expectedPos = BitConverter.ToInt64(rbuffer, 0);
                            // Bytes 12-19 hold the receiver's written count, used only when the
                            // status is 123.
                            var rbytesRead = BitConverter.ToInt64(rbuffer, 12);
                            var error = BitConverter.ToInt32(rbuffer, 20); // 123 to Resend, 401 Packet has become corrupt

                            // A reply whose own hash does not match is handled like a 401.
                            if (!(comp.Compare(receivedHash_String, computedHash_String) == 0))//Detected Corrupted Packet
                                                                                      //response for packet with mismatched checksum
                            {
                                if (pktSize > 1024)
                                {
                                    pktSize -= pktSize / 5;
                                }
                                buffer = new byte[pktSize];
                                dataLength = buffer.Length - 64;
                                totalSent -= bytesRead;
                            }
                            else if (error == 123) // Packet came through misordered, request resend.
                            {
                               // The receiver's written count becomes the next offset, and
                               // totalSent ends equal to it.
                               progress = rbytesRead;
                               totalSent -= bytesRead;
                                totalSent = progress;
                            }
                            else if (error == 401)
                            {
                                if (pktSize > 1024)
                                {
                                    pktSize -= pktSize / 5;
                                }
                                buffer = new byte[pktSize];
                                dataLength = buffer.Length - 64;
                                totalSent -= bytesRead;
                            }
                            else
                            {
                                if (progress == expectedPos)//Packet received, all sanity checks passed, sequence is correct.
                                {
                                    if (totalSent == fileSize) break;
                                    //increment packet size if below size.
                                    if (pktSize + pktSize / 10 < 1024 * 1024 * 2) { pktSize += pktSize / 10; }
                                    // Each size change allocates a new buffer, so the next read
                                    // fills a fresh packet of the new length.
                                    buffer = new byte[pktSize];
                                    dataLength = buffer.Length - 64;
                                    progress = totalSent;
                                    counter += 1;
                                }
                            }
                            reader.BaseStream.Seek(progress, SeekOrigin.Begin);  //Seek to last sent packets position
                            decimal percentage = (decimal)totalSent / (decimal)fileSize * 100;
                            sendOtherFileStatus = "Transfering "+filepath+": (" + (int)percentage + "%)";
                            if (totalSent >= fileSize) break;//Completed successfully - With one last out of bounds progress indicator, exit loop
                        }
                        catch (Exception)
                        {
                            // Rollback to the start of the current chunk, as in the clone sender;
                            // there is no retry limit.
                            noConnectionCounter += 1;
                            WriteLog("No Connection Received for 5 Seconds - Retry:" + noConnectionCounter.ToString());
                            totalSent -= bytesRead;
                            progress= totalSent; //Rollback position, attempt resend
                        }
                    }
                }
            }
            catch (Exception ex) // Catch any other index or runtime exceptions
            {
                // Logs the failing file and the sizes at the moment of failure.
                WriteLog("Failure Sending "+fileName+": " + ex.Message + " :: " + ex.InnerException + " :: " + ex.StackTrace);
                WriteLog("BytesRead: " + bytesRead);
                WriteLog("PacketSize: " + pktSize);
                WriteLog("Payload: " + dataLength);
                if (otherClientSock.Connected)
                {
                    try
                    {
                        otherClientSock.Close();
                    }
                    catch (Exception exc)
                    {
                        WriteLog("ERROR: Could not Close Socket after Failed Sending " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                    }
                    sendOtherFileStatus="ERROR: Failure during sending, see log for more detail.";
                }
                else {

                    sendOtherFileStatus = "ERROR: Failed to Connect to " + ip;
                }
                // Close connection and return false.
                sendingOtherFile = false;
                return false;
            }
            // Send complete without errors
            otherClientSock.Close();
            sendOtherFileStatus = "Finished Sending "+fileName;
            sendingOtherFile = false;
            return true;
        }

        /// <summary>
        /// Receives one file into fullFilePath on port 8098 with the same checks and replies as
        /// listenThread, using the other socket set. It reports a percentage in recieveFileStatus
        /// and deletes the partial file on failure; unlike listenThread it runs no archive check at
        /// the end. Its log lines keep the "Clone:" wording.
        /// </summary>
        public static void listenFileThread(string fullFilePath)
        {
            listeningForOtherFile = true;
            //Variables to keep track of data integrity on packet.
            long transferSize = 0;
            int pktSize = 0;
            int dataLength = 0;
            try
            {
                IPEndPoint ipLocalEndPoint = new IPEndPoint(IPAddress.Any, 8098);
                otherServerSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                otherServerSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                otherServerSock.Bind(ipLocalEndPoint);
                WriteLog("Started Listening on Port 8098");
                WriteLog("Clone: Start Listen");
                otherServerSock.Listen(0);
                otherClientSock = otherServerSock.Accept(); // Accept connection
                otherClientSock.Blocking = true;
                WriteLog("Clone: Client Connection Established: "+otherClientSock.RemoteEndPoint.ToString());
                // An existing file is deleted because the writer below appends.
                if (File.Exists(fullFilePath)) // if exists already, delete as we need to overwrite it
                {
                    File.Delete(fullFilePath);
                }
                // Append mode on a freshly deleted file means accepted payloads land in arrival
                // order from offset 0.
                otherBWrite = new BinaryWriter(File.Open(fullFilePath, FileMode.Append));
                WriteLog("Clone: Start Receive ");
                // Same 10 MiB buffer and size limit as the clone receiver.
                byte[] buffer = new byte[10485760];
                byte[] sentbuffer = new byte[256];
                ReceivePacket(otherClientSock, buffer);//Recieve first packet and signal
                // As in listenThread, a sender that closes before sending leaves transferSize 0,
                // so the loop never runs and an empty file remains.
                transferSize = BitConverter.ToInt64(buffer, 0);
                //Set recieve hashes and comparer
                byte[] pHeaderHash = new byte[16];
                byte[] dataHash = new byte[16];
                byte[] computedPHeader = new byte[16];
                MD5 md5 = MD5.Create();
                string pHeaderHash_String = "";
                string computedPHeader_String = "";
                string dataHash_String = "";
                string bufferHash_String = "";
                StringComparer comp = StringComparer.OrdinalIgnoreCase;  //Header hash comparer


                long pktProgress = 0;
                long bufferRPos = 0;
                int counter = 1;
                long pkt_Expect = 1;
                bool badChksum = false;
                int recAttempts = 0;
                while (pktProgress < transferSize)
                {
                    pktSize = BitConverter.ToInt32(buffer, 8);
                    pkt_Expect = BitConverter.ToInt64(buffer, 12);
                    dataLength = BitConverter.ToInt32(buffer, 20);
                    bufferRPos = BitConverter.ToInt64(buffer, 24);
                    Array.Copy(buffer, 32, pHeaderHash, 0, 16); // Extract packet header hash 
                    Array.Copy(buffer, 48, dataHash, 0, 16); // Extract packet data hash

                    // Sanity checks
                    if (pktSize < 0 || dataLength < 0 || pktSize > 10485760 || dataLength > 10485696)
                    {
                        // Out-of-range sizes set badChksum, so hashing is skipped and a 401 goes
                        // back; the flag is cleared once that reply is sent.
                        badChksum = true;
                    }



                    //Calculate reciept hash and verify packet through header chksum and data chksum
                    if (!badChksum)
                    {
                        computedPHeader = md5.ComputeHash(buffer, 0, 32);//Computed Header Hash
                        var bufferHash = md5.ComputeHash(buffer, 64, dataLength); // from 64 to end of payload
                        pHeaderHash_String = BitConverter.ToString(pHeaderHash);
                        computedPHeader_String = BitConverter.ToString(computedPHeader);
                        dataHash_String = BitConverter.ToString(dataHash);
                        bufferHash_String = BitConverter.ToString(bufferHash);
                    }

                    //Compare header hash and packet integrity checksum
                    if (badChksum)//If False, packet data is bad, request resend
                    {
                        //Send response (256 bytes) - 'Please Send this transfer again' response
                        sentbuffer = new byte[256];
                        BitConverter.GetBytes(401).CopyTo(sentbuffer, 20); // 401 Send to resend
                        md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24);
                        otherClientSock.Send(sentbuffer);
                        badChksum = false;
                    }
                    else if (comp.Compare(pHeaderHash_String, computedPHeader_String) == 0 && comp.Compare(dataHash_String, bufferHash_String) == 0)
                    {
                        // Same position rule as the clone receiver: written only if it starts
                        // where the file ends and its stated end agrees.
                        if (pkt_Expect + dataLength == bufferRPos && pktProgress + dataLength == bufferRPos)//Packet integrity verified
                        {
                            transferSize = BitConverter.ToInt64(buffer, 0);//0-7 : Filesize
                            otherBWrite.Write(buffer, 64, dataLength);
                            pktProgress += dataLength;
                            counter += 1;
                            sentbuffer = new byte[256];
                            BitConverter.GetBytes(pkt_Expect).CopyTo(sentbuffer, 0);
                            BitConverter.GetBytes(dataLength).CopyTo(sentbuffer, 8);
                            BitConverter.GetBytes(bufferRPos).CopyTo(sentbuffer, 12);
                            BitConverter.GetBytes(0).CopyTo(sentbuffer, 20);
                            md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24);
                            otherClientSock.Send(sentbuffer);
                            if (pktProgress >= transferSize) break;
                        }
                        else
                        {
                            //Misordered Packet request resend
                            sentbuffer = new byte[256];
                            // Status 123 tells the sender to restart at the current file length.
                            BitConverter.GetBytes(pktProgress).CopyTo(sentbuffer, 12);
                            BitConverter.GetBytes(123).CopyTo(sentbuffer, 20);
                            md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24);
                            otherClientSock.Send(sentbuffer);
                        }
                    }
                    else
                    {
                        //response for packet with mismatched checksum
                        sentbuffer = new byte[256];
                        BitConverter.GetBytes(pktProgress).CopyTo(sentbuffer, 12);
                        BitConverter.GetBytes(401).CopyTo(sentbuffer, 20);
                        md5.ComputeHash(sentbuffer, 0, 24).CopyTo(sentbuffer, 24);
                        otherClientSock.Send(sentbuffer);
                    }

                    try
                    {
                        otherClientSock.ReceiveTimeout = 10000;
                        // On a timeout the loop continues with the previous packet still in
                        // buffer, as in listenThread.
                        ReceivePacket(otherClientSock, buffer);//Attempt to receive next packet, with a 10 second hold
                    }
                    catch (Exception)
                    {
                        recAttempts += 1;
                        WriteLog("No Connection Received for 10 Seconds - Retry:" + recAttempts.ToString());
                    }
                    // The percentage uses the end offset named by the last packet, even when that
                    // packet was refused. Example: 5000000 of 10000000 shows 50.
                    decimal percentage = (decimal)bufferRPos / (decimal)transferSize * 100;
                    recieveFileStatus = "Transfering DualShield Backup: (" + (int)percentage + "%)";
                }
            }
            catch (Exception exc) // Catch any other exceptions 
            {
                // Failure cleanup follows the same steps as the clone receiver.
                recieveFileStatus = "Error recieving file";
                WriteLog("Error During Receive: " + exc.Message + " :: " + exc.InnerException + " :: " + exc.StackTrace);
                WriteLog("DataLength: " + dataLength);
                WriteLog("PacketSize: " + pktSize);
                try
                {
                    otherBWrite.Close();
                }
                catch (Exception) { }
                try
                {
                    otherClientSock.Close();
                }
                catch (Exception) { }
                try
                {
                    otherServerSock.Close();
                }
                catch (Exception) { }
                if (File.Exists(fullFilePath))
                {
                    File.Delete(fullFilePath);
                }
                listeningForOtherFile = false; //Cancel Listening
                return ;
            }
            //Successfully Cloned Receive
            WriteLog("Clone: End Receive ");
            // The writer is closed first so the file is complete on disk before the sockets close.
            otherBWrite.Close();
            otherClientSock.Close();
            otherServerSock.Close();
            listeningForOtherFile = false; //Cancel Listening
            WriteLog("Stopped Listening on Port 8098");

            listeningForOtherFile = false;
            return  ;
        }

    }
}
