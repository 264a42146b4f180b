// Stand-in for the program's remote servers (sync, photo service, AI, log): command line.
// Usage: StandInServer [--port 5080] [--version 1.2.3]
using System;
using System.Threading;

namespace RALNERA.StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            string version = null;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if ((arg == "--port" || arg == "-p") && int.TryParse(value, out port) && port > 0 && port < 65536) i++;
                else if ((arg == "--version" || arg == "-v") && value != null) { version = value; i++; }
                else
                {
                    Console.Error.WriteLine("Usage: StandInServer [--port 5080] [--version 1.2.3]");
                    Console.Error.WriteLine("Serves the sync, photo service, AI and log stand-ins on 127.0.0.1:PORT.");
                    return arg == "--help" || arg == "-h" ? 0 : 2;
                }
            }

            var server = new StandInServer(version) { Log = Console.Out };
            try { server.Start(port); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot start on port " + port + ": " + ex.Message);
                return 1;
            }

            Console.WriteLine("Stand-in server on " + server.BaseUrl + " (version reported: " + server.Version + ")");
            Console.WriteLine("  SyncBaseUrl (app setting)   = " + server.SyncBaseUrl);
            Console.WriteLine("  NetWork.baseServer          = " + server.PhotoServiceBaseUrl);
            Console.WriteLine("  LogReporter upload address  = " + server.LogUploadUrl);
            Console.WriteLine("  AI node (get_ai_node.php)   = " + server.AiBaseUrl);
            Console.WriteLine("Press Ctrl+C to stop.");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            server.Stop();
            return 0;
        }
    }
}
