// The stand-in phone: the stand-in server, and a device on a folder with the app installed from
// this program's own folder, pointed at the server and started from its launcher. It prints the
// screen after each command read from standard input (see the README for the commands).
using System;
using System.IO;
using Android.Device;
using Dravevik.Stubs.Server;

namespace Android.Phone
{
    public static class Program
    {
        /// <summary>
        /// Options: --folder DIR (the device's data, default ./device), --port N (the server's,
        /// default 8089).
        /// </summary>
        public static int Main(string[] args)
        {
            var folder = "device";
            var port = StandInServer.DefaultPort;
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--folder")
                {
                    folder = args[i + 1];
                }
                if (args[i] == "--port")
                {
                    port = int.Parse(args[i + 1]);
                }
            }

            using (var server = new StandInServer())
            using (var device = new Android.Device.Device(folder))
            {
                server.Start(port);
                device.Install(Path.Combine(AppContext.BaseDirectory, "com.facebook.orca.dll"));
                var app = device.Install(Path.Combine(AppContext.BaseDirectory, "Dravevik.dll"));
                PointAt(device, app.Name, server);
                device.Launch(app.Name);
                Console.Write(device.Screen());

                string line;
                var on = true;
                while (on && (line = Console.ReadLine()) != null)
                {
                    Console.WriteLine("> " + line);
                    try
                    {
                        on = device.Execute(line);
                    }
                    catch (ArgumentException e)
                    {
                        Console.WriteLine("error: " + e.Message);
                    }
                    if (on)
                    {
                        Console.Write(device.Screen());
                    }
                }
                if (on)
                {
                    device.Quit();
                }
            }
            return 0;
        }

        /// <summary>
        /// Points the app at the server with no change to its code: the preferences the settings
        /// screen sets choose the custom endpoint, and the proxy takes Giphy's fixed address there.
        /// </summary>
        public static void PointAt(Android.Device.Device device, string package, StandInServer server)
        {
            Environment.SetEnvironmentVariable("http_proxy", server.BaseUrl);
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
            var preferences = device.Preferences(package);
            if (!preferences.Contains("DeveloperAPIEnvironment"))
            {
                preferences.Edit()
                    .PutString("DeveloperAPIEnvironment", "3")
                    .PutString("DeveloperAPICustomEndpoint", server.ApiEndpoint)
                    .Commit();
            }
        }
    }
}
