/*
 * Runs the process as a Windows service hosting one ServiceClass.
 */
using System.ServiceProcess;

namespace Titanium_Blizzard
{
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new ServiceClass());
        }
    }
}
