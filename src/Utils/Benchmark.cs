/*
 * Named timers that log elapsed time and report it to Xamarin Insights through Global.Tracker.
 * Start(name) creates a handler and records it under that name, and Finish(name) looks it up and
 * calls Stop, which removes the entry. A handler can also be used on its own: it starts on
 * construction, and Dispose either stops it or disposes its Insights handle, on a background task.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dravevik.Net;

namespace Dravevik.Utils
{
    public static class Benchmark
    {
        public class BenchmarkHandler : IDisposable
        {
            Xamarin.ITrackHandle _handle;
            string _name;
            DateTime _started;
            /// <summary>
            /// Null while running, so Elapsed measures up to the current time.
            /// </summary>
            DateTime? _finished;

            public BenchmarkHandler(string name)
            {
                _name = name;
                Start();
            }

            public string Name => _name;
            public DateTime StartedAt => _started;
            public DateTime? FinishedAt => _finished;

            public TimeSpan Elapsed
            {
                get
                {
                    // Started at 10:00:00, still running and read at 10:00:02.5, this gives 2.5 s:
                    // ElapsedMilliseconds is 2500, and ElapsedSeconds is 2 because the cast
                    // truncates.
                    var time = DateTime.Now;
                    if(FinishedAt.HasValue)
                        time = FinishedAt.Value;
                    return time - StartedAt;
                }
            }

            public long ElapsedTicks => Elapsed.Ticks;
            public long ElapsedMilliseconds => (long)Elapsed.TotalMilliseconds;
            public long ElapsedSeconds => (long)Elapsed.TotalSeconds;

            public void Start()
            {
                // Takes a new Insights handle and resets the start time, but leaves _finished as
                // it was.
                _handle = Global.Tracker.TrackBenchmark(Name);
                _started = DateTime.Now;
            }

            public void Stop()
            {
                _finished = DateTime.Now;

                Console.WriteLine("[benchmark] {0}: {1}ms", Name, ElapsedMilliseconds);

                try
                {
                    // A failure here is reported, not thrown, so the table cleanup below still
                    // runs.
                    _handle.Stop();
                }
                catch (Exception e)
                {
                    Global.Tracker.ReportException(Net.Tracker.Severity.Warning, e);
                }
                // Removes the entry only while it is this timer, not a newer one of the same name.
                lock (__activeBenchmarks)
                {
                    BenchmarkHandler active;
                    if (__activeBenchmarks.TryGetValue(Name, out active) && active == this)
                        __activeBenchmarks.Remove(Name);
                }
            }

            public void Dispose()
            {
                Dispose(true);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Dispose returns at once and the work runs on a background task. If Stop
                    // already ran, only the handle is disposed; otherwise Stop runs, and this code
                    // does not dispose the handle.
                    Task.Run(() =>
                    {
                        if (FinishedAt.HasValue == false)
                        {
                            Stop();
                        }
                        else
                        {
                            _handle.Dispose();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Locked on every use, as Stop can run on background tasks through Dispose.
        /// </summary>
        static readonly Dictionary<string, BenchmarkHandler> __activeBenchmarks = new Dictionary<string, BenchmarkHandler>();

        /// <summary>
        /// Formats the name with string.Format and discards the handler. To end it, call Finish
        /// with the same formatted name.
        /// </summary>
        public static void Start(string format, params object[] args)
        {
            Start(string.Format(format, args));
        }

        public static BenchmarkHandler Start(string name)
        {
            lock (__activeBenchmarks)
            {
                // An earlier timer of the same name is only dropped from the table, not stopped.
                // Because Stop checks identity, that timer's own Stop will not remove the new
                // entry.
                if(__activeBenchmarks.ContainsKey(name))
                    __activeBenchmarks.Remove(name);
                // The handler is built inside the lock, so its call to Global.Tracker runs while
                // the lock is held.
                return __activeBenchmarks[name] = new BenchmarkHandler(name);
            }
        }

        public static void Finish(string format, params object[] args)
        {
            Finish(string.Format(format, args));
        }

        public static void Finish(string name)
        {
            BenchmarkHandler benchmark;
            bool found;
            lock (__activeBenchmarks)
            {
                // Only the lookup is locked. Stop then runs outside it and takes the lock again
                // for its own removal.
                found = __activeBenchmarks.TryGetValue(name, out benchmark);
            }
            // An unknown name, or a timer already finished, does nothing.
            if (found)
            {
                benchmark.Stop();
            }
        }
    }
}
