using System;
using System.IO;
using Android.Device;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dravevik.Tests
{
    /// <summary>
    /// A stand-in device on a temp folder with the app installed, as a new phone has it.
    /// </summary>
    public sealed class AppDevice : IDisposable
    {
        public AppDevice(bool learnedTour = true, string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "dravevik-test-" + Guid.NewGuid().ToString("N"));
            Device = new Device(Folder, Log);
            Package = Device.Install(Path.Combine(AppContext.BaseDirectory, "Dravevik.dll")).Name;
            if (learnedTour)
            {
                Device.Preferences(Package).Edit().PutBoolean("UserLearnedTour", true).Commit();
            }
        }

        /// <summary>
        /// What the device printed of itself: started intents, finished activities, crashes.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();

        public Device Device { get; private set; }
        public string Folder { get; private set; }
        public string Package { get; private set; }

        public string Screen
        {
            get { return Device.Screen(); }
        }

        public AppDevice Launch()
        {
            Device.Launch(Package);
            return this;
        }

        /// <summary>
        /// Turns the device off and keeps its folder, for a second start on the same phone.
        /// </summary>
        public void PowerOff()
        {
            Device.Quit();
            Device.Dispose();
        }

        public void Dispose()
        {
            Device.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
