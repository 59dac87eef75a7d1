/*
 * Entry point that hands control to the Windows service host.
 */
using System.ServiceProcess;

namespace DSAssist
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new DSAssistService());
        }
    }
}
