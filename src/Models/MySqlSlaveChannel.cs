/*
 * Carries one channel's name, its master host, user and password, and a log file and position, all
 * kept as strings.
 */
namespace DSAssist.Models
{
    class MySqlSlaveChannel
    {
        public string ChannelName { get; set; }
        public string MasterHost { get; set; }
        public string MasterUser { get; set; }
        public string MasterPassword { get; set; }
        public string MasterLogFile { get; set; }
        public string MasterLogPos { get; set; }
    }
}
