// Stand-in servers for this machine: the update feed (Updater) and the speed-test server (SpeedTest).
// Usage: mono StandInServers.exe speed <port> | update <port> <folder>
using System;

namespace StandIns
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "speed") { SpeedServer.Start(int.Parse(args[1])); }
            else if (args.Length >= 3 && args[0] == "update") { UpdateServer.Start(int.Parse(args[1]), args[2]); }
            else { Console.Error.WriteLine("usage: StandInServers.exe speed <port> | update <port> <folder>"); return 2; }
            Console.WriteLine("listening; press Ctrl+C to stop");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }
    }
}
