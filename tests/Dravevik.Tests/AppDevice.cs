using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Dravevik.Models.Creation;
using Android.Device;
using Dravevik.Stubs.Server;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Dravevik.Tests
{
    /// <summary>
    /// A stand-in device on a temp folder with the app installed, as a new phone has it.
    /// </summary>
    public sealed class AppDevice : IDisposable
    {
        static StandInServer __server;
        readonly TextWriter _console;

        /// <summary>
        /// The stand-in server that every test's app is pointed at, started once.
        /// </summary>
        public static StandInServer Server
        {
            get
            {
                if (__server == null)
                {
                    __server = new StandInServer();
                    __server.Start(0);
                }
                return __server;
            }
        }

        public AppDevice(bool learnedTour = true, string folder = null)
        {
            _console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(Output));
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "dravevik-test-" + Guid.NewGuid().ToString("N"));
            Device = new Device(Folder, Log);
            Device.Install(Path.Combine(AppContext.BaseDirectory, "com.facebook.orca.dll"));
            Package = Device.Install(Path.Combine(AppContext.BaseDirectory, "Dravevik.dll")).Name;
            Server.Log = TextWriter.Synchronized(ServerLog);
            Android.Phone.Program.PointAt(Device, Package, Server);
            if (learnedTour)
            {
                Device.Preferences(Package).Edit().PutBoolean("UserLearnedTour", true).Commit();
            }
        }

        /// <summary>
        /// What the device printed of itself: started intents, finished activities, crashes.
        /// </summary>
        public readonly StringWriter Log = new StringWriter();

        /// <summary>
        /// The requests the server got during this test.
        /// </summary>
        public readonly StringWriter ServerLog = new StringWriter();

        /// <summary>
        /// What the app and the stand-ins printed (the player, analytics, ...) during this test.
        /// </summary>
        public readonly StringWriter Output = new StringWriter();

        public Device Device { get; private set; }

        /// <summary>
        /// The sequence of the creation screen showing now.
        /// </summary>
        public SequenceModel Sequence
        {
            get
            {
                var activity = (Android.Support.V4.App.FragmentActivity)Device.TopActivity;
                var fragment = activity.SupportFragmentManager.Fragments.Last();
                return (SequenceModel)typeof(Fragments.Creation.BaseFragment).GetField("_sequence", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(fragment);
            }
        }
        public string Folder { get; private set; }
        public string Package { get; private set; }

        public string Screen
        {
            get { return Device.Screen(); }
        }

        /// <summary>
        /// Types the sentence and picks Next, then waits for the screen that follows the parse.
        /// </summary>
        public void Parse(string sentence, string shows)
        {
            Device.Type("create_sentence", sentence);
            Device.Menu("MenuNext");
            Assert.True(Device.Wait(shows, 120), Screen);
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
            Console.SetOut(_console);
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
