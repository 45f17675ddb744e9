// Stand-in, not the real service: runs the middleware and the upstream gateway that the client
// talks to as one small HttpListener program on 127.0.0.1, for local runs and tests.
// Usage: ValdeVik.StandIn.exe PORT USERNAME PASSWORD
using System;
using System.Threading;

namespace ValdeVik.StandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 3 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: ValdeVik.StandIn.exe PORT USERNAME PASSWORD");
                return 2;
            }
            using (var server = new StandInServer(port, args[1], args[2]))
            {
                server.Start();
                Console.WriteLine("stand-in listening on " + server.BaseUrl + " (Ctrl+C to stop)");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
