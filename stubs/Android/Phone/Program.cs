// The stand-in phone: a device on a folder with the app installed from this program's own
// folder, started from its launcher. It prints the screen after each command read from standard
// input (see the README for the commands).
using System;
using System.IO;
using Android.Device;

namespace Android.Phone
{
    public static class Program
    {
        /// <summary>
        /// Options: --folder DIR (the device's data, default ./device).
        /// </summary>
        public static int Main(string[] args)
        {
            var folder = "device";
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--folder")
                {
                    folder = args[i + 1];
                }
            }

            using (var device = new Android.Device.Device(folder))
            {
                var app = device.Install(Path.Combine(AppContext.BaseDirectory, "Dravevik.dll"));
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
                    Console.Write(device.Screen());
                }
                if (on)
                {
                    device.Quit();
                }
            }
            return 0;
        }
    }
}
