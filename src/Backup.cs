/*
 * Makes database dumps with the bundled mysqldump, on a cron schedule or on demand, and prunes old
 * dump files. All configuration and status live in the one static BackupSettingsAndStatus object.
 * SaveBackupSettings validates and stores the settings, and ScheduledBackup is a timer Elapsed
 * handler that starts a dump once NextBackup has passed. BackupNow runs a one-off dump. RunBackup
 * does the work and then recomputes NextBackup from the cron expression in UTC. BackupRunning
 * stops a timer tick from starting a second dump while one is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Timers;
using DSAssist.Models;
using NCrontab;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace DSAssist
{
    internal class Backup
    {
        public static BackupSettingsAndStatus BackupSettingsAndStatus = new BackupSettingsAndStatus();

        /// <summary>
        /// Validation throws ApplicationException before any field is assigned, so a rejected call
        /// leaves the stored settings untouched.
        /// </summary>
        public static void SaveBackupSettings(bool enabled, string cron, bool excludeLogAndHistory,
            string backupLocation, bool cleanupBackupFiles, int numberOfBackupFiles)
        {
            if (!string.IsNullOrWhiteSpace(backupLocation))
            {
                if (!Directory.Exists(backupLocation))
                    throw new ApplicationException("Backup location does not exist!");
            }
            else
            {
                throw new ApplicationException("Backup location cannot be blank!");
            }

            if (numberOfBackupFiles < 1)
                throw new ApplicationException("At least one backup file must be retained!");

            BackupSettingsAndStatus.BackupLocation = backupLocation;
            BackupSettingsAndStatus.ExcludeLogAndHistory = excludeLogAndHistory;
            BackupSettingsAndStatus.Cron = cron;
            BackupSettingsAndStatus.Enabled = enabled;
            BackupSettingsAndStatus.CleanupBackupFiles = cleanupBackupFiles;
            BackupSettingsAndStatus.NumberOfBackupFiles = numberOfBackupFiles;

            // Disabling clears NextBackup; enabling schedules the first cron occurrence after the
            // current UTC time.
            if (!BackupSettingsAndStatus.Enabled)
                BackupSettingsAndStatus.NextBackup = null;
            else
                BackupSettingsAndStatus.NextBackup =
                    CrontabSchedule.Parse(BackupSettingsAndStatus.Cron).GetNextOccurrence(DateTime.UtcNow);

            DataStore.SaveAll();
        }

        /// <summary>
        /// Runs on every timer tick and returns early while a dump is running or the schedule is
        /// off, so ticks that overlap a long dump do nothing.
        /// </summary>
        public static void ScheduledBackup(object sender, ElapsedEventArgs e)
        {
            if (BackupSettingsAndStatus.BackupRunning || !BackupSettingsAndStatus.Enabled)
                return;

            // A null NextBackup is filled in from the cron expression instead of counting as due,
            // so the first run waits for the next occurrence.
            if (!BackupSettingsAndStatus.NextBackup.HasValue)
                BackupSettingsAndStatus.NextBackup =
                    CrontabSchedule.Parse(BackupSettingsAndStatus.Cron).GetNextOccurrence(DateTime.UtcNow);

            if (BackupSettingsAndStatus.NextBackup < DateTime.UtcNow)
            {
                DataStore.WriteLog("Scheduled backup starting");
                RunBackup(BackupSettingsAndStatus.BackupLocation, BackupSettingsAndStatus.ExcludeLogAndHistory);
            }

            // Pruning runs on every enabled tick, whether or not a backup ran.
            if (BackupSettingsAndStatus.CleanupBackupFiles)
            {
                var backupFiles =
                    Directory.GetFiles(BackupSettingsAndStatus.BackupLocation, "DualShield_Backup_*");

                if (backupFiles.Length > BackupSettingsAndStatus.NumberOfBackupFiles)
                {
                    // The yyyyMMddHHmmss stamp makes name order chronological; after the reverse,
                    // the newest files come first.
                    Array.Sort(backupFiles);

                    Array.Reverse(backupFiles);

                    // Keeps the first NumberOfBackupFiles names: with 5 files and a limit of 3,
                    // the two oldest are deleted.
                    foreach (var fileName in backupFiles.Skip(BackupSettingsAndStatus.NumberOfBackupFiles))
                        File.Delete(fileName);
                }
            }
        }

        public static void BackupNow(string backupLocation, bool excludeLogAndHistory)
        {
            // While Enabled is off, timer ticks return early and RunBackup does not move
            // NextBackup; each exit path restores the previous value.
            var wasEnabled = BackupSettingsAndStatus.Enabled;
            BackupSettingsAndStatus.Enabled = false;
            if (!string.IsNullOrWhiteSpace(backupLocation))
            {
                if (!Directory.Exists(backupLocation))
                {
                    BackupSettingsAndStatus.Enabled = wasEnabled;
                    BackupSettingsAndStatus.BackupStatus = "Error: Backup location does not exist!";
                    DataStore.WriteLog(BackupSettingsAndStatus.BackupStatus);
                    return;
                }

                RunBackup(backupLocation, excludeLogAndHistory);
                BackupSettingsAndStatus.Enabled = wasEnabled;
            }
            else
            {
                BackupSettingsAndStatus.Enabled = wasEnabled;
                BackupSettingsAndStatus.BackupStatus = "Error: Backup location cannot be blank!";
                DataStore.WriteLog(BackupSettingsAndStatus.BackupStatus);
            }
        }

        public static void RunBackup(string backupLocation, bool excludeLogAndHistory)
        {
            try
            {
                BackupSettingsAndStatus.BackupRunning = true;
                BackupSettingsAndStatus.BackupStatus = "Runnning backup";
                DataStore.WriteLog(BackupSettingsAndStatus.BackupStatus);
                var processStartInfo = new ProcessStartInfo();
                processStartInfo.CreateNoWindow = false;
                processStartInfo.UseShellExecute = false;
                // Uses the mysqldump shipped under the install directory, not one found on the
                // PATH.
                processStartInfo.FileName = LocalMonitor.currentInstallDir + "\\mysql\\bin\\mysqldump.exe";
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                var backupFileName = "\\DualShield_Backup_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".sql";
                // Credentials and the output path go through QuoteArgument, so spaces or quotes in
                // them stay inside one argument. With excludeLogAndHistory set, the log, log_field
                // and history tables are left out of the dump.
                processStartInfo.Arguments = "-u" + QuoteArgument(LocalMonitor.db_Username) + " -p" +
                                             QuoteArgument(LocalMonitor.db_Password) +
                                             " --single-transaction " +
                                             (excludeLogAndHistory
                                                 ? "--ignore-table=DualShield.log --ignore-table=DualShield.log_field --ignore-table=DualShield.history "
                                                 : "") +
                                             "--opt DualShield --result-file=" +
                                             QuoteArgument(backupLocation + backupFileName);

                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                using (var process = Process.Start(processStartInfo))
                {
                    // Both pipes are read while the dump runs, so a full pipe cannot stall it.
                    var stdErrorRead = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    if (!string.IsNullOrWhiteSpace(output))
                        DataStore.WriteLog("StdOut from backup: " + output);

                    // Result waits for the stderr read, which ends once the process has exited and
                    // closed the pipe.
                    var stdError = stdErrorRead.Result;
                    if (!string.IsNullOrWhiteSpace(stdError))
                        DataStore.WriteLog("StdError from backup: " + stdError);
                }

                // Success is judged by whether the result file exists; a missing file sends the
                // run into the catch block.
                if (!File.Exists(backupLocation + backupFileName))
                    throw new ApplicationException("Backup file not created by mysqldump. Aborting scheduled backup!");

                BackupSettingsAndStatus.LastBackup = DateTime.UtcNow;
                BackupSettingsAndStatus.BackupStatus = "Finished backup";
                DataStore.WriteLog(BackupSettingsAndStatus.BackupStatus);
                BackupSettingsAndStatus.BackupRunning = false;
                if (BackupSettingsAndStatus.Enabled)
                    BackupSettingsAndStatus.NextBackup =
                        CrontabSchedule.Parse(BackupSettingsAndStatus.Cron).GetNextOccurrence(DateTime.UtcNow);
            }
            catch (Exception e)
            {
                // On failure the schedule still moves to the next occurrence, so a broken dump is
                // tried again at the next cron slot, not on every tick.
                if (BackupSettingsAndStatus.Enabled)
                    BackupSettingsAndStatus.NextBackup =
                        CrontabSchedule.Parse(BackupSettingsAndStatus.Cron).GetNextOccurrence(DateTime.UtcNow);
                BackupSettingsAndStatus.BackupRunning = false;
                BackupSettingsAndStatus.BackupStatus = "Error occured during scheduled backup operation" + e.Message;
                DataStore.WriteLog(BackupSettingsAndStatus.BackupStatus);
            }
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line rules. Backslashes are literal unless
        /// they come before a quote, so a run of them before a quote is doubled and one more is
        /// added as the escape. A trailing run is doubled before the closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null) value = "";
            var result = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Example: the input a, backslash, quote, b gives a, three backslashes, quote, b
                // inside the outer quotes.
                if (c == '"')
                    result.Append('\\', backslashes * 2 + 1);
                else
                    result.Append('\\', backslashes);
                backslashes = 0;
                result.Append(c);
            }

            // Example: C:\dir\ ends with one pending backslash, which is written as two, giving
            // "C:\dir\\" so the closing quote is not escaped.
            result.Append('\\', backslashes * 2);
            result.Append('"');
            return result.ToString();
        }
    }
}
