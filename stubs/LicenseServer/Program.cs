// STAND-IN: the licence server stand-in's program (see RefusingLicenseServer.cs). It refuses every
// request, on 127.0.0.1 only.
//
//   mono bin/LicenseServer.exe [--port N] [--seconds S]
//
// Port: 8666 unless given (the one bin/proxy.txt names). It runs until stopped (Ctrl-C, or killed by
// its process id), or for S seconds when --seconds is given.
using System;
using System.Threading;

namespace LicenseServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = RefusingLicenseServer.DefaultPort;
            int seconds = -1;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port))
                    i++;
                else if (args[i] == "--seconds" && i + 1 < args.Length && int.TryParse(args[i + 1], out seconds))
                    i++;
                else
                {
                    Console.Error.WriteLine("usage: LicenseServer.exe [--port N] [--seconds S]");
                    return 2;
                }
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = new RefusingLicenseServer(port, msg => Console.WriteLine("[licence server stand-in] " + msg)))
            {
                server.Start();
                Console.WriteLine("[licence server stand-in] listening on 127.0.0.1:" + server.Port + "; every request is refused");
                if (seconds >= 0)
                    stop.WaitOne(TimeSpan.FromSeconds(seconds));
                else
                    stop.WaitOne();
                Console.WriteLine("[licence server stand-in] stopped after " + server.RequestCount + " request(s)");
            }
            return 0;
        }
    }
}
