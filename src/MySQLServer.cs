/*
 * Tracks one server by its IP, with a serverID, an error flag and parallel 30-slot string arrays
 * of slave status and error text. reset clears the error text but may keep the status, while
 * overrideReset clears everything.
 */
namespace DSAssist
{
    public class MySQLServer
    {
        public string ip;
        public bool isError;
        public int serverID;
        public string[] slaveIP = new string[30];
        public string[] slaveStatus = new string[30];
        public string[] IOError = new string[30];
        public string[] SQLErrno = new string[30];
        public string[] SQLError = new string[30];
        public string[] SQLChannelError = new string[30];

        public MySQLServer(string i) { ip = i; }
        /// <summary>
        /// The status array is kept when any slot begins with "Unable" or when
        /// LocalMonitor.servercount is 4 or less. The error arrays and isError are cleared in every
        /// case.
        /// </summary>
        public void reset()
        {
            bool unableReset = true;
            foreach (string s in slaveStatus)
            {
                if (s != null && s.StartsWith("Unable"))
                    unableReset = false;
            }
            if (unableReset && LocalMonitor.servercount > 4)
                slaveStatus = new string[30];
            // New arrays are assigned rather than cleared in place, so any earlier reference still
            // sees the old values.
            IOError = new string[30];
            SQLError = new string[30];
            SQLChannelError = new string[30];
            SQLErrno = new string[30];
            isError = false;
        }
        public void overrideReset()
        {
            slaveStatus = new string[30];
            IOError = new string[30];
            SQLError = new string[30];
            SQLChannelError = new string[30];
            SQLErrno = new string[30];
            isError = false;
        }
    }
}
