/*
 * Reports a success flag, server id, and error, log and position text; the address field takes
 * LocalMonitor.local.ip when each instance is created.
 */
using System.Net.Sockets;

namespace DSAssist
{
    public class ReplicationConfigResult
    {
        public bool result;
        public string ip = LocalMonitor.local.ip;

        public int serverid;

        public string error;
        public string log;
        public string logpos;
    }
}
