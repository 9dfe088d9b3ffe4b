// Stand-in for Xamarin Insights: prints what it is given instead of reporting it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Xamarin
{
    /// <summary>
    /// How bad a reported exception is.
    /// </summary>
    public enum ReportSeverity
    {
        /// <summary>
        /// The app carried on.
        /// </summary>
        Warning,

        /// <summary>
        /// The app could not carry on.
        /// </summary>
        Error
    }

    /// <summary>
    /// A running timer from <see cref="Insights.TrackTime"/>; it is reported when stopped or
    /// disposed.
    /// </summary>
    public interface ITrackHandle : IDisposable
    {
        /// <summary>
        /// Starts (or restarts) the timer.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the timer and reports the time.
        /// </summary>
        void Stop();
    }

    /// <summary>
    /// Writes one line to stdout per event, timing or report, in place of sending it to Xamarin
    /// Insights.
    /// </summary>
    public static class Insights
    {
        /// <summary>
        /// Starts Insights for the app. <paramref name="context"/> is the Android application
        /// context; it is taken as an object so no Android reference is needed.
        /// </summary>
        public static void Initialize(string apiKey, object context)
        {
            Write("Initialize " + apiKey);
        }

        /// <summary>
        /// Records an event with its data.
        /// </summary>
        public static void Track(string trackIdentifier, IDictionary<string, string> table = null)
        {
            Write("Track \"" + trackIdentifier + "\" " + FormatTable(table));
        }

        /// <summary>
        /// Starts timing <paramref name="identifier"/>; the time is reported when the handle is
        /// stopped or disposed.
        /// </summary>
        public static ITrackHandle TrackTime(string identifier, IDictionary<string, string> table = null)
        {
            var handle = new TrackHandle(identifier, table);
            handle.Start();
            return handle;
        }

        /// <summary>
        /// Reports an exception with optional extra data.
        /// </summary>
        public static void Report(Exception exception = null, IDictionary extraData = null, ReportSeverity warningLevel = ReportSeverity.Warning)
        {
            var message = exception != null ? exception.GetType().Name + ": " + exception.Message : "(no exception)";
            var line = "Report " + warningLevel + ": " + message;
            if (extraData != null && extraData.Count > 0)
            {
                line += " " + FormatTable(extraData);
            }
            Write(line);
        }

        static void Write(string line)
        {
            Console.WriteLine("[Insights] " + line);
        }

        static string FormatTable(IEnumerable table)
        {
            var builder = new StringBuilder("{");
            if (table != null)
            {
                var first = true;
                foreach (var item in table)
                {
                    object key;
                    object value;
                    if (item is DictionaryEntry)
                    {
                        var entry = (DictionaryEntry)item;
                        key = entry.Key;
                        value = entry.Value;
                    }
                    else if (item is KeyValuePair<string, string>)
                    {
                        var pair = (KeyValuePair<string, string>)item;
                        key = pair.Key;
                        value = pair.Value;
                    }
                    else
                    {
                        continue;
                    }

                    if (!first)
                    {
                        builder.Append(", ");
                    }
                    first = false;
                    builder.Append(key).Append('=').Append(value ?? "null");
                }
            }
            return builder.Append('}').ToString();
        }

        /// <summary>
        /// Times one identifier and reports it once per Start/Stop.
        /// </summary>
        class TrackHandle : ITrackHandle
        {
            readonly string _identifier;
            readonly IDictionary<string, string> _table;
            readonly Stopwatch _stopwatch = new Stopwatch();
            readonly object _lock = new object();

            public TrackHandle(string identifier, IDictionary<string, string> table)
            {
                _identifier = identifier;
                _table = table;
            }

            public void Start()
            {
                lock (_lock)
                {
                    _stopwatch.Restart();
                }
            }

            public void Stop()
            {
                long elapsed;
                lock (_lock)
                {
                    if (!_stopwatch.IsRunning)
                    {
                        return;
                    }
                    _stopwatch.Stop();
                    elapsed = _stopwatch.ElapsedMilliseconds;
                }

                var line = "Time \"" + _identifier + "\" " + elapsed + "ms";
                if (_table != null && _table.Count > 0)
                {
                    line += " " + FormatTable(_table);
                }
                Write(line);
            }

            public void Dispose()
            {
                Stop();
            }
        }
    }
}
