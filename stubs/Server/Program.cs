// Command line for the stand-in server (in place of the app's API, Giphy and their media hosts):
// `dotnet run --project stubs/Server -- --port 8089`. Runs until SIGTERM, Ctrl+C, or its standard
// input closes (a standard input that is /dev/null or not open is not watched).
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Dravevik.Stubs.Server
{
    public static class Program
    {
        /// <summary>
        /// Starts the server on --port N (default 8089) and waits.
        /// </summary>
        public static int Main(string[] args)
        {
            var port = StandInServer.DefaultPort;
            for (var i = 0; i < args.Length; i++)
            {
                var value = args[i].StartsWith("--port=", StringComparison.Ordinal) ? args[i].Substring(7)
                    : args[i] == "--port" && i + 1 < args.Length ? args[++i] : null;
                if (value == null || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || port < 0 || port > 65535)
                {
                    Console.Error.WriteLine("usage: Dravevik.Stubs.Server [--port N]   (default {0}; 0 picks a free port)", StandInServer.DefaultPort);
                    return 2;
                }
            }

            var done = new ManualResetEventSlim();
            using (var server = new StandInServer())
            {
                server.Start(port);
                Console.WriteLine("[server] stand-in server listening on {0} (API {1}, media cached in {2})",
                    string.Join(" ", server.Prefixes), server.ApiEndpoint, server.MediaFolder);
                Action<PosixSignalContext> stop = context =>
                {
                    context.Cancel = true;
                    done.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
                {
                    if (WatchStandardInput())
                    {
                        var watcher = new Thread(() =>
                        {
                            while (Console.In.ReadLine() != null)
                            {
                            }
                            done.Set();
                        });
                        watcher.IsBackground = true;
                        watcher.Start();
                    }
                    done.Wait();
                }
                Console.WriteLine("[server] stopping");
            }
            return 0;
        }

        /// <summary>
        /// True when standard input is open and is not /dev/null, so that its end means "stop".
        /// </summary>
        private static bool WatchStandardInput()
        {
            try
            {
                var fd = new FileInfo("/proc/self/fd/0");
                if (fd.LinkTarget != null)
                {
                    return fd.LinkTarget != "/dev/null";
                }
                return fd.Exists || !OperatingSystem.IsLinux();
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
