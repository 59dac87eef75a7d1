/*
 * Pairs one backup address string with a list of addresses, which stays null until set.
 */
namespace DSAssist.Models
{
    using System.Collections.Generic;

    public class ServerRebuildRequest
    {
        public string ServerIpForBackup { get; set; }
        public List<string> ServerIpList { get; set; }
    }
}
