/*
 * Names a channel with a relay master log file and an executed position, both kept as strings.
 */
namespace DSAssist.Models
{
    class MySqlSlaveChannelRequiringRepair
    {
        public string ChannelName { get; set; }
        public string RelayMasterLogFile { get; set; }
        public string ExecMasterLogPos { get; set; }
    }
}
