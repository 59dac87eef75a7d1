/*
 * Serializable record of one server's status, uptime and database state, plus up to 30 errors with
 * their origins and indexes. setErrorTime and resetErrors keep the error fields and timestamps
 * consistent.
 */
using System;

namespace DSAssist
{
    [Serializable]
    public class DataPacket
    {
        public string name;
        public string ip;

        public string status;

        public string uptime;

        public string status_db;
        public string uptime_db;
        public int serverCount;
        public int errorCount;
        /// <summary>
        /// Fixed at 30 slots; slots that are never filled stay null.
        /// </summary>
        public string[] errors = new string[30];
        public int[] errorIndexes = new int[30];
        public string[] errorOrigin = new string[30];
        public string dbuser;
        public int jvmms;
        public int jvmmx;
        public string[] options;
        public string[] serverIPList = new string[30];

        public DateTime lastError;

        public int connectionTimeout = 3;
        public string fqdn;


        public DateTime firstError = DateTime.MinValue;
        public bool ipquery;
        public string[] ipConflict;
        public bool dualShieldFullyLoaded;
        public bool currentlySkipping;

        public DataPacket()
        {
        }

        /// <summary>
        /// lastError always becomes now. firstError is set on the first call that has errors and is
        /// cleared to MinValue whenever errorCount is zero.
        /// </summary>
        public void setErrorTime()
        {
            lastError = DateTime.UtcNow;
            if (firstError == DateTime.MinValue && errorCount > 0) firstError = lastError;
            if (errorCount == 0) firstError = DateTime.MinValue;
        }

        /// <summary>
        /// Compares type with case-sensitive Equals; only Name and IP are recognised, and anything
        /// else returns false and changes nothing.
        /// </summary>
        public bool setAttribute(string type, string value)
        {
            if (type.Equals("Name"))
            {
                name = value;
                return true;
            }

            if (type.Equals("IP"))
            {
                ip = value;
                return true;
            }


            return false;
        }

        /// <summary>
        /// Fresh arrays replace the old ones, so any other reference to the old arrays keeps its
        /// contents.
        /// </summary>
        public void resetErrors()
        {
            errorCount = 0;
            errors = new string[30];
            errorIndexes = new int[30];
            errorOrigin = new string[30];
        }
    }
}
