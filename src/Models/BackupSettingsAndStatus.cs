/*
 * Holds backup schedule settings and the current run state as public fields; the status text
 * starts empty and the file count defaults to ten.
 */
namespace DSAssist.Models
{
    using System;

    class BackupSettingsAndStatus
    {
        public bool Enabled;
        public DateTime? LastBackup;
        public DateTime? NextBackup;
        public string Cron;
        public bool ExcludeLogAndHistory;
        public bool BackupRunning;
        public string BackupStatus = "";
        public string BackupLocation;
        public int NumberOfBackupFiles = 10;
        public bool CleanupBackupFiles;
    }
}
