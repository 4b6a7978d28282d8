// Starts the BriteCore stand-in: BriteCore.exe [address] [data folder], by default 127.0.0.1:8080 and
// the data folder beside the program. It answers until it is stopped (Ctrl+C).
using System;
using System.IO;
using System.Threading;

namespace BriteCore
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1:8080";
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            BriteCoreServer server = new BriteCoreServer(address, dataFolder);
            server.Start();
            Console.WriteLine("BriteCore stand-in answering on http://{0}/ from {1}", address, dataFolder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
