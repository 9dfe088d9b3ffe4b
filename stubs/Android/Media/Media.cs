// Stand-in for Mono.Android's Android.Media (MediaPlayer, MediaMetadataRetriever, ThumbnailUtils,
// MediaRecorder, CamcorderProfile and their enums), Android.Provider.ThumbnailKind and
// Android.Graphics.Movie. Probing, frames and recordings hand on to Debian's ffprobe and ffmpeg;
// MediaPlayer plays nothing but keeps Android's player states and clock; Movie decodes GIFs with
// SkiaSharp.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Android.Content;
using Android.Views;
using SkiaSharp;

namespace Android.Media
{
    /// <summary>
    /// Audio stream types for MediaPlayer.SetAudioStreamType.
    /// </summary>
    public enum Stream
    {
        VoiceCall = 0,
        System = 1,
        Ring = 2,
        Music = 3,
        Alarm = 4,
        Notification = 5
    }

    /// <summary>
    /// Keys for MediaMetadataRetriever.ExtractMetadata, with Android's values.
    /// </summary>
    public enum MetadataKey
    {
        Duration = 9,
        HasAudio = 16,
        HasVideo = 17,
        VideoWidth = 18,
        VideoHeight = 19,
        VideoRotation = 24
    }

    /// <summary>
    /// What a MediaPlayer Info event reports.
    /// </summary>
    public enum MediaInfo
    {
        Unknown = 1,
        VideoRenderingStart = 3
    }

    /// <summary>
    /// What a MediaPlayer Error event reports.
    /// </summary>
    public enum MediaError
    {
        Unknown = 1,
        ServerDied = 100
    }

    /// <summary>
    /// Video sources for MediaRecorder.
    /// </summary>
    public enum VideoSource
    {
        Default = 0,
        Camera = 1
    }

    /// <summary>
    /// Container formats for MediaRecorder.
    /// </summary>
    public enum OutputFormat
    {
        Default = 0,
        ThreeGpp = 1,
        Mpeg4 = 2
    }

    /// <summary>
    /// Video encoders for MediaRecorder.
    /// </summary>
    public enum VideoEncoder
    {
        Default = 0,
        H264 = 2
    }

    /// <summary>
    /// Camcorder profile qualities, with Android's values.
    /// </summary>
    public enum CamcorderQuality
    {
        Low = 0,
        High = 1,
        Q480p = 4,
        Q720p = 5,
        Q1080p = 6
    }

    /// <summary>
    /// Plays nothing, but keeps Android's player states (Idle, Initialized, Preparing, Prepared,
    /// Started, Paused, Stopped, PlaybackCompleted, Error, End) and its clock, which runs with wall
    /// time while started. The duration comes from ffprobe. Prepared, Info, Error and Completion
    /// are raised on the looper of the thread that made the player, and what it plays is printed.
    /// </summary>
    public class MediaPlayer : Java.Lang.Object
    {
        // Android's status for a call in the wrong state (INVALID_OPERATION), as Error's extra.
        const int InvalidOperation = -38;

        // Android's MEDIA_ERROR_IO, as Error's extra when an asynchronous prepare fails.
        const int IoError = -1004;

        enum PlayerState
        {
            Idle,
            Initialized,
            Preparing,
            Prepared,
            Started,
            Paused,
            Stopped,
            PlaybackCompleted,
            Error,
            End
        }

        readonly object _lock = new object();
        readonly Android.OS.Handler _handler;
        readonly Stopwatch _clock = new Stopwatch();
        PlayerState _state = PlayerState.Idle;
        string _source;
        long _sourceOffset;
        MediaProbe _probe;
        Surface _surface;
        Stream _streamType = Stream.Music;
        float _leftVolume = 1f;
        float _rightVolume = 1f;
        bool _looping;
        bool _rendered;
        long _position;
        long _clockBase;
        int _generation;
        int _clockToken;

        /// <summary>
        /// A new player in the Idle state. Its events go to the calling thread's looper, or to the
        /// main looper when the thread has none.
        /// </summary>
        public MediaPlayer()
        {
            var looper = Android.OS.Looper.MyLooper() ?? Android.OS.Looper.MainLooper;
            _handler = new Android.OS.Handler(looper);
        }

        /// <summary>
        /// Arguments of the Info event.
        /// </summary>
        public class InfoEventArgs : EventArgs
        {
            /// <summary>
            /// Info from a player.
            /// </summary>
            public InfoEventArgs(bool handled, MediaPlayer mp, MediaInfo what, int extra)
            {
                Handled = handled;
                Mp = mp;
                What = what;
                Extra = extra;
            }

            /// <summary>
            /// Whether a handler dealt with the info.
            /// </summary>
            public bool Handled { get; set; }

            /// <summary>
            /// The player.
            /// </summary>
            public MediaPlayer Mp { get; private set; }

            /// <summary>
            /// What happened.
            /// </summary>
            public MediaInfo What { get; private set; }

            /// <summary>
            /// A detail that depends on What.
            /// </summary>
            public int Extra { get; private set; }
        }

        /// <summary>
        /// Arguments of the Error event. Leaving Handled false makes the player raise Completion
        /// next, as Android does.
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            /// <summary>
            /// An error from a player.
            /// </summary>
            public ErrorEventArgs(bool handled, MediaPlayer mp, MediaError what, int extra)
            {
                Handled = handled;
                Mp = mp;
                What = what;
                Extra = extra;
            }

            /// <summary>
            /// Whether a handler dealt with the error.
            /// </summary>
            public bool Handled { get; set; }

            /// <summary>
            /// The player.
            /// </summary>
            public MediaPlayer Mp { get; private set; }

            /// <summary>
            /// The kind of error.
            /// </summary>
            public MediaError What { get; private set; }

            /// <summary>
            /// Android's status code for the error (-38 for a call in the wrong state).
            /// </summary>
            public int Extra { get; private set; }
        }

        /// <summary>
        /// Raised after Prepare or PrepareAsync has finished.
        /// </summary>
        public event EventHandler Prepared;

        /// <summary>
        /// Raised when playback reaches the end (not while Looping), or after an unhandled error.
        /// </summary>
        public event EventHandler Completion;

        /// <summary>
        /// Raised with MediaInfo.VideoRenderingStart once a started player has a surface.
        /// </summary>
        public event EventHandler<InfoEventArgs> Info;

        /// <summary>
        /// Raised when a call came in the wrong state or an asynchronous prepare failed.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// A prepared player for the URI, or null when it cannot be read.
        /// </summary>
        public static MediaPlayer Create(Context context, Android.Net.Uri uri)
        {
            var player = new MediaPlayer();
            try
            {
                player.SetDataSource(context, uri);
                player.Prepare();
                return player;
            }
            catch (Java.IO.IOException)
            {
            }
            catch (Java.Lang.IllegalArgumentException)
            {
            }
            return null;
        }

        /// <summary>
        /// Whether the player is started and has not reached the end.
        /// </summary>
        public bool IsPlaying
        {
            get
            {
                lock (_lock)
                {
                    CheckAliveLocked();
                    SettleLocked();
                    return _state == PlayerState.Started;
                }
            }
        }

        /// <summary>
        /// The playback position in milliseconds.
        /// </summary>
        public int CurrentPosition
        {
            get
            {
                lock (_lock)
                {
                    CheckAliveLocked();
                    SettleLocked();
                    return (int)PositionLocked();
                }
            }
        }

        /// <summary>
        /// The duration in milliseconds, -1 when unknown (live streams).
        /// </summary>
        public int Duration
        {
            get
            {
                lock (_lock)
                {
                    CheckAliveLocked();
                    switch (_state)
                    {
                        case PlayerState.Prepared:
                        case PlayerState.Started:
                        case PlayerState.Paused:
                        case PlayerState.Stopped:
                        case PlayerState.PlaybackCompleted:
                            return (int)_probe.DurationMs;
                        default:
                            InvalidLocked("getDuration");
                            return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Whether playback starts again from 0 at the end instead of completing.
        /// </summary>
        public bool Looping
        {
            get
            {
                lock (_lock)
                {
                    CheckAliveLocked();
                    return _looping;
                }
            }
            set
            {
                lock (_lock)
                {
                    CheckAliveLocked();
                    SettleLocked();
                    if (_looping == value)
                    {
                        return;
                    }
                    if (_state == PlayerState.Started)
                    {
                        // Restart the clock from where it is, so the end is scheduled anew.
                        FreezeClockLocked();
                        _looping = value;
                        StartClockLocked();
                    }
                    else
                    {
                        _looping = value;
                    }
                }
            }
        }

        /// <summary>
        /// Sets a file path or a URL (http, https, rtsp, file) to play. Idle state only.
        /// </summary>
        public void SetDataSource(string path)
        {
            if (path == null)
            {
                throw new Java.Lang.IllegalArgumentException("path is null");
            }
            var scheme = MediaTools.SchemeOf(path);
            if (scheme == "file")
            {
                path = new System.Uri(path).LocalPath;
            }
            else if (scheme != null)
            {
                SetSource(path, 0);
                return;
            }
            if (!File.Exists(path))
            {
                throw new Java.IO.IOException("setDataSource failed.");
            }
            SetSource(path, 0);
        }

        /// <summary>
        /// Sets a URI to play: a file URI or a path plays the file, anything else is used as a URL.
        /// Idle state only.
        /// </summary>
        public void SetDataSource(Context context, Android.Net.Uri uri)
        {
            if (uri == null)
            {
                throw new Java.Lang.IllegalArgumentException("uri is null");
            }
            var scheme = uri.Scheme;
            if (scheme == null)
            {
                SetDataSource(uri.ToString());
            }
            else if (scheme == "file")
            {
                SetDataSource(uri.Path);
            }
            else
            {
                SetDataSource(uri.ToString());
            }
        }

        /// <summary>
        /// Sets a part of an open file to play, as AssetFileDescriptor hands it out. Idle state
        /// only.
        /// </summary>
        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
            if (fd == null)
            {
                throw new Java.Lang.IllegalArgumentException("fd is null");
            }
            if (fd.Path == null || !File.Exists(fd.Path))
            {
                throw new Java.IO.IOException("setDataSource failed.: status=0x80000000");
            }
            SetSource(fd.Path, offset);
        }

        /// <summary>
        /// Reads the source's duration and tracks with ffprobe and raises Prepared on the looper.
        /// Initialized or Stopped state only; throws Java.IO.IOException when the source is no
        /// media.
        /// </summary>
        public void Prepare()
        {
            string source;
            long offset;
            int generation;
            lock (_lock)
            {
                CheckAliveLocked();
                if (_state != PlayerState.Initialized && _state != PlayerState.Stopped)
                {
                    throw new Java.Lang.IllegalStateException("prepare called in state " + _state);
                }
                _state = PlayerState.Preparing;
                source = _source;
                offset = _sourceOffset;
                generation = _generation;
            }

            var probe = MediaTools.Probe(source, offset);

            lock (_lock)
            {
                if (generation != _generation)
                {
                    return;
                }
                if (probe == null)
                {
                    _state = PlayerState.Error;
                    throw new Java.IO.IOException("Prepare failed.: status=0x1");
                }
                PreparedLocked(probe);
            }
            PostEvent(generation, RaisePrepared);
        }

        /// <summary>
        /// Reads the source with ffprobe on a worker thread, then raises Prepared (or Error) on the
        /// looper. Initialized or Stopped state only.
        /// </summary>
        public void PrepareAsync()
        {
            string source;
            long offset;
            int generation;
            lock (_lock)
            {
                CheckAliveLocked();
                if (_state != PlayerState.Initialized && _state != PlayerState.Stopped)
                {
                    throw new Java.Lang.IllegalStateException("prepareAsync called in state " + _state);
                }
                _state = PlayerState.Preparing;
                source = _source;
                offset = _sourceOffset;
                generation = _generation;
            }

            Task.Run(() =>
            {
                var probe = MediaTools.Probe(source, offset);
                _handler.Post(() =>
                {
                    lock (_lock)
                    {
                        if (generation != _generation || _state != PlayerState.Preparing)
                        {
                            return;
                        }
                        if (probe == null)
                        {
                            _state = PlayerState.Error;
                        }
                        else
                        {
                            PreparedLocked(probe);
                        }
                    }
                    if (probe == null)
                    {
                        RaiseError(MediaError.Unknown, IoError);
                    }
                    else
                    {
                        RaisePrepared();
                    }
                });
            });
        }

        /// <summary>
        /// Starts or resumes playback (from 0 after the end). From Prepared, Paused or
        /// PlaybackCompleted; in other states the player goes to Error and raises Error, as
        /// Android does.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                SettleLocked();
                switch (_state)
                {
                    case PlayerState.Started:
                        return;
                    case PlayerState.Prepared:
                    case PlayerState.Paused:
                    case PlayerState.PlaybackCompleted:
                        if (_state == PlayerState.PlaybackCompleted && _probe.DurationMs >= 0 && _position >= _probe.DurationMs)
                        {
                            _position = 0;
                        }
                        _state = PlayerState.Started;
                        StartClockLocked();
                        Console.WriteLine("[MediaPlayer] play " + _source);
                        RenderLocked();
                        return;
                    default:
                        InvalidLocked("start");
                        return;
                }
            }
        }

        /// <summary>
        /// Pauses playback, keeping the position. From Started (Paused and PlaybackCompleted stay
        /// as they are); in other states the player goes to Error.
        /// </summary>
        public void Pause()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                SettleLocked();
                switch (_state)
                {
                    case PlayerState.Paused:
                    case PlayerState.PlaybackCompleted:
                        return;
                    case PlayerState.Started:
                        FreezeClockLocked();
                        _state = PlayerState.Paused;
                        Console.WriteLine("[MediaPlayer] pause " + _source);
                        return;
                    default:
                        InvalidLocked("pause");
                        return;
                }
            }
        }

        /// <summary>
        /// Stops playback; the player must be prepared again before it can start. From Prepared,
        /// Started, Paused or PlaybackCompleted; in other states the player goes to Error.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                SettleLocked();
                switch (_state)
                {
                    case PlayerState.Stopped:
                        return;
                    case PlayerState.Prepared:
                    case PlayerState.Started:
                    case PlayerState.Paused:
                    case PlayerState.PlaybackCompleted:
                        FreezeClockLocked();
                        _state = PlayerState.Stopped;
                        _position = 0;
                        Console.WriteLine("[MediaPlayer] stop " + _source);
                        return;
                    default:
                        InvalidLocked("stop");
                        return;
                }
            }
        }

        /// <summary>
        /// Moves the position to msec (kept within the duration). From Prepared, Started, Paused or
        /// PlaybackCompleted; in other states the player goes to Error.
        /// </summary>
        public void SeekTo(int msec)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                SettleLocked();
                switch (_state)
                {
                    case PlayerState.Prepared:
                    case PlayerState.Started:
                    case PlayerState.Paused:
                    case PlayerState.PlaybackCompleted:
                        long position = Math.Max(0, msec);
                        if (_probe.DurationMs >= 0)
                        {
                            position = Math.Min(position, _probe.DurationMs);
                        }
                        if (_state == PlayerState.Started)
                        {
                            _position = position;
                            StartClockLocked();
                        }
                        else
                        {
                            _position = position;
                        }
                        return;
                    default:
                        InvalidLocked("seekTo");
                        return;
                }
            }
        }

        /// <summary>
        /// Back to Idle, forgetting the source and surface and dropping events not yet raised.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                FreezeClockLocked();
                _generation++;
                _state = PlayerState.Idle;
                _source = null;
                _sourceOffset = 0;
                _probe = null;
                _surface = null;
                _position = 0;
                _looping = false;
                _rendered = false;
            }
        }

        /// <summary>
        /// Ends the player for good (End state); events not yet raised are dropped and any later
        /// call but Release throws Java.Lang.IllegalStateException.
        /// </summary>
        public void Release()
        {
            lock (_lock)
            {
                if (_state == PlayerState.End)
                {
                    return;
                }
                FreezeClockLocked();
                _generation++;
                _state = PlayerState.End;
                if (_source != null)
                {
                    Console.WriteLine("[MediaPlayer] release " + _source);
                }
            }
        }

        /// <summary>
        /// Sets the volume of both channels (0 to 1). Nothing is heard either way.
        /// </summary>
        public void SetVolume(float leftVolume, float rightVolume)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                _leftVolume = leftVolume;
                _rightVolume = rightVolume;
            }
        }

        /// <summary>
        /// Sets the audio stream type; a change once prepared is a call in the wrong state.
        /// </summary>
        public void SetAudioStreamType(Stream streamtype)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                if (_streamType == streamtype)
                {
                    return;
                }
                switch (_state)
                {
                    case PlayerState.Prepared:
                    case PlayerState.Started:
                    case PlayerState.Paused:
                    case PlayerState.PlaybackCompleted:
                        InvalidLocked("setAudioStreamType");
                        return;
                    default:
                        _streamType = streamtype;
                        return;
                }
            }
        }

        /// <summary>
        /// Sets the surface the video goes to; a started video raises Info (VideoRenderingStart)
        /// once it has one.
        /// </summary>
        public void SetSurface(Surface surface)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                _surface = surface;
                RenderLocked();
            }
        }

        void SetSource(string source, long offset)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                if (_state != PlayerState.Idle)
                {
                    throw new Java.Lang.IllegalStateException("setDataSource called in state " + _state);
                }
                _source = source;
                _sourceOffset = offset;
                _state = PlayerState.Initialized;
            }
        }

        void CheckAliveLocked()
        {
            if (_state == PlayerState.End)
            {
                throw new Java.Lang.IllegalStateException("MediaPlayer has been released");
            }
        }

        void PreparedLocked(MediaProbe probe)
        {
            _probe = probe;
            _state = PlayerState.Prepared;
            _position = 0;
            _rendered = false;
            _clockToken++;
        }

        /// <summary>
        /// A call in the wrong state: as on Android it is printed, the player goes to Error, and
        /// Error (then Completion, unless handled) follows on the looper.
        /// </summary>
        void InvalidLocked(string operation)
        {
            Console.WriteLine("[MediaPlayer] {0} called in state {1}", operation, _state);
            FreezeClockLocked();
            _state = PlayerState.Error;
            PostEvent(_generation, () => RaiseError(MediaError.Unknown, InvalidOperation));
        }

        /// <summary>
        /// The first frame of a started video is rendered once there is a surface to render to.
        /// </summary>
        void RenderLocked()
        {
            if (_state == PlayerState.Started && !_rendered && _surface != null && _probe != null && _probe.HasVideo)
            {
                _rendered = true;
                PostEvent(_generation, () => RaiseInfo(MediaInfo.VideoRenderingStart, 0));
            }
        }

        long PositionLocked()
        {
            if (_state != PlayerState.Started)
            {
                return _position;
            }
            long position = _clockBase + _clock.ElapsedMilliseconds;
            long duration = _probe.DurationMs;
            if (duration > 0)
            {
                position = _looping ? position % duration : Math.Min(position, duration);
            }
            return position;
        }

        void StartClockLocked()
        {
            _clockBase = _position;
            _clock.Restart();
            var token = ++_clockToken;
            ScheduleEndLocked(token);
        }

        void FreezeClockLocked()
        {
            _position = PositionLocked();
            _clock.Reset();
            _clockToken++;
        }

        /// <summary>
        /// Checks on the looper, when the clock should reach the end, whether playback completed.
        /// </summary>
        void ScheduleEndLocked(int token)
        {
            long duration = _probe == null ? -1 : _probe.DurationMs;
            if (_looping || duration < 0)
            {
                return;
            }
            long remaining = Math.Max(0, duration - (_clockBase + _clock.ElapsedMilliseconds));
            _handler.PostDelayed(() =>
            {
                lock (_lock)
                {
                    if (token != _clockToken)
                    {
                        return;
                    }
                    SettleLocked();
                    if (token == _clockToken && _state == PlayerState.Started)
                    {
                        ScheduleEndLocked(token);
                    }
                }
            }, remaining + 1);
        }

        /// <summary>
        /// A started player whose clock passed the end completes: PlaybackCompleted, and
        /// Completion on the looper.
        /// </summary>
        void SettleLocked()
        {
            if (_state != PlayerState.Started || _looping || _probe == null || _probe.DurationMs < 0)
            {
                return;
            }
            if (_clockBase + _clock.ElapsedMilliseconds < _probe.DurationMs)
            {
                return;
            }
            _clock.Reset();
            _clockToken++;
            _position = _probe.DurationMs;
            _state = PlayerState.PlaybackCompleted;
            Console.WriteLine("[MediaPlayer] complete " + _source);
            PostEvent(_generation, RaiseCompletion);
        }

        /// <summary>
        /// Raises an event on the looper unless the player was reset or released meanwhile.
        /// </summary>
        void PostEvent(int generation, Action raise)
        {
            _handler.Post(() =>
            {
                lock (_lock)
                {
                    if (generation != _generation)
                    {
                        return;
                    }
                }
                raise();
            });
        }

        void RaisePrepared()
        {
            var handler = Prepared;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        void RaiseCompletion()
        {
            var handler = Completion;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        void RaiseInfo(MediaInfo what, int extra)
        {
            var handler = Info;
            if (handler != null)
            {
                handler(this, new InfoEventArgs(true, this, what, extra));
            }
        }

        void RaiseError(MediaError what, int extra)
        {
            var handled = false;
            var handler = Error;
            if (handler != null)
            {
                var args = new ErrorEventArgs(true, this, what, extra);
                handler(this, args);
                handled = args.Handled;
            }
            if (!handled)
            {
                RaiseCompletion();
            }
        }
    }

    /// <summary>
    /// Reads a media file's metadata with ffprobe and its frames with ffmpeg.
    /// </summary>
    public class MediaMetadataRetriever : Java.Lang.Object
    {
        readonly object _lock = new object();
        string _source;
        MediaProbe _probe;
        bool _released;

        /// <summary>
        /// A retriever with no data source yet.
        /// </summary>
        public MediaMetadataRetriever()
        {
        }

        /// <summary>
        /// Sets the file to read. Throws Java.Lang.IllegalArgumentException when there is no such
        /// file and Java.Lang.RuntimeException when it is no media.
        /// </summary>
        public void SetDataSource(string path)
        {
            lock (_lock)
            {
                CheckAliveLocked();
            }
            if (path == null || !File.Exists(path))
            {
                throw new Java.Lang.IllegalArgumentException("setDataSource failed: no file " + path);
            }
            var probe = MediaTools.Probe(path, 0);
            if (probe == null)
            {
                throw new Java.Lang.RuntimeException("setDataSource failed: status = 0x80000000");
            }
            lock (_lock)
            {
                CheckAliveLocked();
                _source = path;
                _probe = probe;
            }
        }

        /// <summary>
        /// The value for the key as Android writes it (duration in ms, sizes and rotation in
        /// degrees as numbers, "yes" for HasAudio and HasVideo), or null when the file has none.
        /// </summary>
        public string ExtractMetadata(MetadataKey keyCode)
        {
            MediaProbe probe;
            lock (_lock)
            {
                CheckAliveLocked();
                probe = _probe;
            }
            if (probe == null)
            {
                return null;
            }
            switch (keyCode)
            {
                case MetadataKey.Duration:
                    return probe.DurationMs < 0 ? null : probe.DurationMs.ToString(CultureInfo.InvariantCulture);
                case MetadataKey.HasAudio:
                    return probe.HasAudio ? "yes" : null;
                case MetadataKey.HasVideo:
                    return probe.HasVideo ? "yes" : null;
                case MetadataKey.VideoWidth:
                    return probe.HasVideo ? probe.Width.ToString(CultureInfo.InvariantCulture) : null;
                case MetadataKey.VideoHeight:
                    return probe.HasVideo ? probe.Height.ToString(CultureInfo.InvariantCulture) : null;
                case MetadataKey.VideoRotation:
                    return probe.HasVideo ? probe.Rotation.ToString(CultureInfo.InvariantCulture) : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The frame at timeUs microseconds (any frame when negative), upright, decoded from the
        /// PNG ffmpeg writes; null when there is none.
        /// </summary>
        public Android.Graphics.Bitmap GetFrameAtTime(long timeUs)
        {
            string source;
            MediaProbe probe;
            lock (_lock)
            {
                CheckAliveLocked();
                source = _source;
                probe = _probe;
            }
            if (source == null || !probe.HasVideo)
            {
                return null;
            }
            return MediaTools.ExtractFrame(source, timeUs, null);
        }

        /// <summary>
        /// Frees the retriever; later calls throw Java.Lang.IllegalStateException.
        /// </summary>
        public void Release()
        {
            lock (_lock)
            {
                _released = true;
                _probe = null;
                _source = null;
            }
        }

        void CheckAliveLocked()
        {
            if (_released)
            {
                throw new Java.Lang.IllegalStateException("No retriever available");
            }
        }
    }

    /// <summary>
    /// Thumbnails of videos, made by ffmpeg.
    /// </summary>
    public class ThumbnailUtils : Java.Lang.Object
    {
        /// <summary>
        /// A frame of the video: MiniKind scaled down to at most 512 on its longer side,
        /// MicroKind scaled and cropped to 96x96, FullScreenKind as it is. Null when the file is no
        /// video.
        /// </summary>
        public static Android.Graphics.Bitmap CreateVideoThumbnail(string filePath, Android.Provider.ThumbnailKind kind)
        {
            if (filePath == null || !File.Exists(filePath))
            {
                return null;
            }
            string filter = null;
            if (kind == Android.Provider.ThumbnailKind.MiniKind)
            {
                filter = "scale=w='if(gt(max(iw,ih),512),iw*512/max(iw,ih),iw)':h='if(gt(max(iw,ih),512),ih*512/max(iw,ih),ih)'";
            }
            else if (kind == Android.Provider.ThumbnailKind.MicroKind)
            {
                filter = "scale=96:96:force_original_aspect_ratio=increase,crop=96:96";
            }
            return MediaTools.ExtractFrame(filePath, -1, filter);
        }
    }

    /// <summary>
    /// Records a video: what it writes when stopped is a real video of the recorded length
    /// (ffmpeg's test pattern at the set size and frame rate, with the orientation hint in the
    /// file), following Android's recorder states.
    /// </summary>
    public class MediaRecorder : Java.Lang.Object
    {
        enum RecorderState
        {
            Initial,
            Initialized,
            DataSourceConfigured,
            Prepared,
            Recording,
            Error,
            Released
        }

        readonly object _lock = new object();
        readonly Stopwatch _clock = new Stopwatch();
        RecorderState _state = RecorderState.Initial;
        Android.Hardware.Camera _camera;
        bool _videoSourceSet;
        VideoSource _videoSource;
        OutputFormat _outputFormat;
        bool _videoEncoderSet;
        VideoEncoder _videoEncoder;
        int _videoWidth;
        int _videoHeight;
        int _videoFrameRate;
        int _videoBitRate;
        int _maxDurationMs;
        int _orientationHint;
        string _path;

        /// <summary>
        /// A recorder in the initial state.
        /// </summary>
        public MediaRecorder()
        {
            ResetConfigLocked();
        }

        /// <summary>
        /// Records from this (unlocked) camera. Initial state only.
        /// </summary>
        public void SetCamera(Android.Hardware.Camera c)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireLocked("setCamera", RecorderState.Initial);
                _camera = c;
            }
        }

        /// <summary>
        /// Sets the video source; before SetOutputFormat.
        /// </summary>
        public void SetVideoSource(VideoSource video_source)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                if (_videoSourceSet || (_state != RecorderState.Initial && _state != RecorderState.Initialized))
                {
                    throw new Java.Lang.IllegalStateException("setVideoSource called in an invalid state: " + _state);
                }
                _videoSource = video_source;
                _videoSourceSet = true;
                _state = RecorderState.Initialized;
            }
        }

        /// <summary>
        /// Sets the container; after the source, before the encoder.
        /// </summary>
        public void SetOutputFormat(OutputFormat output_format)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireLocked("setOutputFormat", RecorderState.Initialized);
                _outputFormat = output_format;
                _state = RecorderState.DataSourceConfigured;
            }
        }

        /// <summary>
        /// Sets the video encoder; after SetOutputFormat, once.
        /// </summary>
        public void SetVideoEncoder(VideoEncoder video_encoder)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireLocked("setVideoEncoder", RecorderState.DataSourceConfigured);
                if (_videoEncoderSet)
                {
                    throw new Java.Lang.IllegalStateException("video encoder has already been set");
                }
                _videoEncoder = video_encoder;
                _videoEncoderSet = true;
            }
        }

        /// <summary>
        /// Sets the video bit rate; before Prepare. The test pattern is encoded at x264's own rate.
        /// </summary>
        public void SetVideoEncodingBitRate(int bitRate)
        {
            if (bitRate <= 0)
            {
                throw new Java.Lang.IllegalArgumentException("Video encoding bit rate is not positive");
            }
            lock (_lock)
            {
                CheckAliveLocked();
                RequireParametersLocked("setVideoEncodingBitRate");
                _videoBitRate = bitRate;
            }
        }

        /// <summary>
        /// Sets the frame rate; after SetOutputFormat, before Prepare.
        /// </summary>
        public void SetVideoFrameRate(int rate)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireLocked("setVideoFrameRate", RecorderState.DataSourceConfigured);
                _videoFrameRate = rate;
            }
        }

        /// <summary>
        /// Sets the frame size; after SetOutputFormat, before Prepare.
        /// </summary>
        public void SetVideoSize(int width, int height)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireLocked("setVideoSize", RecorderState.DataSourceConfigured);
                _videoWidth = width;
                _videoHeight = height;
            }
        }

        /// <summary>
        /// Sets the file to write; before Prepare.
        /// </summary>
        public void SetOutputFile(string path)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                if (_state == RecorderState.Prepared || _state == RecorderState.Recording)
                {
                    throw new Java.Lang.IllegalStateException("setOutputFile called in an invalid state: " + _state);
                }
                _path = path;
            }
        }

        /// <summary>
        /// Caps the recorded length in milliseconds (0 or less for none); before Prepare.
        /// </summary>
        public void SetMaxDuration(int max_duration_ms)
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireParametersLocked("setMaxDuration");
                _maxDurationMs = max_duration_ms;
            }
        }

        /// <summary>
        /// Writes a display rotation (0, 90, 180 or 270 degrees) into the file; the frames
        /// themselves are not turned. Before Prepare.
        /// </summary>
        public void SetOrientationHint(int degrees)
        {
            if (degrees != 0 && degrees != 90 && degrees != 180 && degrees != 270)
            {
                throw new Java.Lang.IllegalArgumentException("Unsupported angle: " + degrees);
            }
            lock (_lock)
            {
                CheckAliveLocked();
                RequireParametersLocked("setOrientationHint");
                _orientationHint = degrees;
            }
        }

        /// <summary>
        /// Opens the output file. After the format (and an encoder for the source); throws
        /// Java.IO.IOException when there is no output file or it cannot be opened.
        /// </summary>
        public void Prepare()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                if (_path == null)
                {
                    throw new Java.IO.IOException("No valid output file");
                }
                RequireLocked("prepare", RecorderState.DataSourceConfigured);
                if (_videoSourceSet != _videoEncoderSet)
                {
                    throw new Java.Lang.IllegalStateException("Video source is set, but video encoder is not set");
                }
                try
                {
                    using (new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new Java.IO.FileNotFoundException(_path + ": open failed: " + ex.Message);
                }
                _state = RecorderState.Prepared;
            }
        }

        /// <summary>
        /// Starts recording. Prepared state only; throws Java.Lang.RuntimeException when the
        /// camera is still locked by its owner.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireLocked("start", RecorderState.Prepared);
                if (_videoSourceSet && _videoSource == VideoSource.Camera)
                {
                    var usable = _camera == null ? !Android.Hardware.Camera.IsHeldLocked(0) : _camera.IsUsableByRecorder;
                    if (!usable)
                    {
                        _state = RecorderState.Error;
                        throw new Java.Lang.RuntimeException("start failed.");
                    }
                }
                _state = RecorderState.Recording;
                _clock.Restart();
                Console.WriteLine("[MediaRecorder] start {0} {1}x{2}", _path, _videoWidth, _videoHeight);
            }
        }

        /// <summary>
        /// Stops recording and writes the video of the recorded length (capped by SetMaxDuration)
        /// before returning; the recorder then needs configuring again. Recording state only.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                RequireLocked("stop", RecorderState.Recording);
                FinishLocked(true);
            }
        }

        /// <summary>
        /// Back to the initial state (a recording under way is finished first).
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                CheckAliveLocked();
                if (_state == RecorderState.Recording)
                {
                    FinishLocked(false);
                }
                ResetConfigLocked();
                _state = RecorderState.Initial;
            }
        }

        /// <summary>
        /// Ends the recorder for good (a recording under way is finished first).
        /// </summary>
        public void Release()
        {
            lock (_lock)
            {
                if (_state == RecorderState.Released)
                {
                    return;
                }
                if (_state == RecorderState.Recording)
                {
                    FinishLocked(false);
                }
                _state = RecorderState.Released;
            }
        }

        /// <summary>
        /// Writes the recording. With no frame recorded the file is removed and, when stopping,
        /// RuntimeException is thrown, as Android does.
        /// </summary>
        void FinishLocked(bool throwOnFailure)
        {
            _clock.Stop();
            var seconds = _clock.Elapsed.TotalSeconds;
            if (_maxDurationMs > 0)
            {
                seconds = Math.Min(seconds, _maxDurationMs / 1000.0);
            }
            var frameRate = _videoFrameRate > 0 ? _videoFrameRate : 30;
            var written = false;
            if (seconds * frameRate >= 1)
            {
                var container = _outputFormat == OutputFormat.ThreeGpp ? "3gp" : "mp4";
                written = MediaTools.WriteTestVideo(_path, _videoWidth, _videoHeight, frameRate, seconds, container);
                if (written && _orientationHint != 0)
                {
                    written = MediaTools.SetVideoRotation(_path, _orientationHint);
                }
            }
            Console.WriteLine("[MediaRecorder] stop {0} {1}s", _path, seconds.ToString("0.0", CultureInfo.InvariantCulture));
            if (written)
            {
                ResetConfigLocked();
                _state = RecorderState.Initial;
                return;
            }
            try
            {
                File.Delete(_path);
            }
            catch (IOException)
            {
            }
            _state = RecorderState.Error;
            if (throwOnFailure)
            {
                throw new Java.Lang.RuntimeException("stop failed.");
            }
        }

        void ResetConfigLocked()
        {
            _camera = null;
            _videoSourceSet = false;
            _videoSource = VideoSource.Default;
            _outputFormat = OutputFormat.Default;
            _videoEncoderSet = false;
            _videoEncoder = VideoEncoder.Default;
            _videoWidth = 176;
            _videoHeight = 144;
            _videoFrameRate = 30;
            _videoBitRate = 0;
            _maxDurationMs = 0;
            _orientationHint = 0;
            _path = null;
        }

        void CheckAliveLocked()
        {
            if (_state == RecorderState.Released)
            {
                throw new Java.Lang.IllegalStateException("MediaRecorder has been released");
            }
        }

        void RequireLocked(string operation, RecorderState state)
        {
            if (_state != state)
            {
                throw new Java.Lang.IllegalStateException(operation + " called in an invalid state: " + _state);
            }
        }

        void RequireParametersLocked(string operation)
        {
            if (_state == RecorderState.Prepared || _state == RecorderState.Recording || _state == RecorderState.Error)
            {
                throw new Java.Lang.IllegalStateException(operation + " called in an invalid state: " + _state);
            }
        }
    }

    /// <summary>
    /// The recording settings of the back camera for a quality.
    /// </summary>
    public class CamcorderProfile : Java.Lang.Object
    {
        CamcorderProfile(int width, int height, int frameRate, int bitRate)
        {
            VideoFrameWidth = width;
            VideoFrameHeight = height;
            VideoFrameRate = frameRate;
            VideoBitRate = bitRate;
        }

        /// <summary>
        /// The profile of the back camera (Low is 480p, High is 1080p), or null for a quality it
        /// does not record.
        /// </summary>
        public static CamcorderProfile Get(CamcorderQuality quality)
        {
            switch (quality)
            {
                case CamcorderQuality.Low:
                case CamcorderQuality.Q480p:
                    return new CamcorderProfile(720, 480, 30, 2000000);
                case CamcorderQuality.Q720p:
                    return new CamcorderProfile(1280, 720, 30, 10000000);
                case CamcorderQuality.High:
                case CamcorderQuality.Q1080p:
                    return new CamcorderProfile(1920, 1080, 30, 17000000);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Frame width in pixels.
        /// </summary>
        public int VideoFrameWidth { get; set; }

        /// <summary>
        /// Frame height in pixels.
        /// </summary>
        public int VideoFrameHeight { get; set; }

        /// <summary>
        /// Frames per second.
        /// </summary>
        public int VideoFrameRate { get; set; }

        /// <summary>
        /// Video bits per second.
        /// </summary>
        public int VideoBitRate { get; set; }
    }

    /// <summary>
    /// What ffprobe tells of a media file.
    /// </summary>
    internal sealed class MediaProbe
    {
        public long DurationMs = -1;
        public bool HasVideo;
        public bool HasAudio;
        public int Width;
        public int Height;
        public int Rotation;
    }

    /// <summary>
    /// Runs ffprobe and ffmpeg.
    /// </summary>
    internal static class MediaTools
    {
        const int ProbeTimeout = 60000;
        const int FrameTimeout = 60000;
        const int RecordTimeout = 600000;

        /// <summary>
        /// The URI scheme of a path or URL (lower case), or null for a plain path.
        /// </summary>
        internal static string SchemeOf(string text)
        {
            var colon = text.IndexOf(':');
            if (colon < 2)
            {
                return null;
            }
            for (var i = 0; i < colon; i++)
            {
                var c = text[i];
                var ok = char.IsAsciiLetter(c) || (i > 0 && (char.IsAsciiDigit(c) || c == '+' || c == '-' || c == '.'));
                if (!ok)
                {
                    return null;
                }
            }
            return text.Substring(0, colon).ToLowerInvariant();
        }

        /// <summary>
        /// Runs a tool with its standard input closed (ffmpeg would otherwise read the device's
        /// commands). Returns its exit code, or -1 when it could not run or took too long.
        /// </summary>
        internal static int Run(string tool, IList<string> arguments, int timeoutMilliseconds, out string output, out string error)
        {
            var info = new ProcessStartInfo(tool)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }

            Process process;
            try
            {
                process = Process.Start(info);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                output = string.Empty;
                error = tool + ": " + ex.Message;
                return -1;
            }

            using (process)
            {
                process.StandardInput.Close();
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMilliseconds))
                {
                    try
                    {
                        process.Kill(true);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    process.WaitForExit();
                    output = stdout.Result;
                    error = stderr.Result;
                    return -1;
                }
                process.WaitForExit();
                output = stdout.Result;
                error = stderr.Result;
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Duration, tracks, size and rotation of a media file or URL (read from offset), or null
        /// when ffprobe finds no audio or video in it (still images count as none).
        /// </summary>
        internal static MediaProbe Probe(string source, long offset)
        {
            var arguments = new List<string> { "-v", "error", "-print_format", "json", "-show_format", "-show_streams" };
            if (offset > 0)
            {
                arguments.Add("-skip_initial_bytes");
                arguments.Add(offset.ToString(CultureInfo.InvariantCulture));
            }
            arguments.Add("-i");
            arguments.Add(source);

            string output;
            string error;
            if (Run("ffprobe", arguments, ProbeTimeout, out output, out error) != 0)
            {
                return null;
            }

            try
            {
                using (var document = JsonDocument.Parse(output))
                {
                    var root = document.RootElement;
                    JsonElement format;
                    if (!root.TryGetProperty("format", out format))
                    {
                        return null;
                    }
                    var formatName = StringOf(format, "format_name") ?? string.Empty;
                    if (formatName == "gif" || formatName == "image2" || formatName.EndsWith("_pipe", StringComparison.Ordinal))
                    {
                        return null;
                    }

                    var probe = new MediaProbe();
                    var seconds = NumberOf(format, "duration");
                    JsonElement streams;
                    if (root.TryGetProperty("streams", out streams) && streams.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var stream in streams.EnumerateArray())
                        {
                            var type = StringOf(stream, "codec_type");
                            if (type == "audio")
                            {
                                probe.HasAudio = true;
                            }
                            else if (type == "video" && !probe.HasVideo && !IsAttachedPicture(stream))
                            {
                                probe.HasVideo = true;
                                probe.Width = (int)(NumberOf(stream, "width") ?? 0);
                                probe.Height = (int)(NumberOf(stream, "height") ?? 0);
                                probe.Rotation = RotationOf(stream);
                            }
                            else
                            {
                                continue;
                            }
                            if (seconds == null)
                            {
                                seconds = NumberOf(stream, "duration");
                            }
                        }
                    }
                    if (!probe.HasAudio && !probe.HasVideo)
                    {
                        return null;
                    }
                    if (seconds != null)
                    {
                        probe.DurationMs = (long)Math.Round(seconds.Value * 1000);
                    }
                    return probe;
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// One frame (the first when timeUs is negative) as ffmpeg writes it to a temporary PNG,
        /// turned upright, through the filter if any; null when there is none.
        /// </summary>
        internal static Android.Graphics.Bitmap ExtractFrame(string source, long timeUs, string filter)
        {
            var file = Path.Combine(Path.GetTempPath(), "frame-" + Guid.NewGuid().ToString("N") + ".png");
            var arguments = new List<string> { "-nostdin", "-v", "error", "-y" };
            if (timeUs >= 0)
            {
                arguments.Add("-ss");
                arguments.Add((timeUs / 1000000.0).ToString("0.######", CultureInfo.InvariantCulture));
            }
            arguments.Add("-i");
            arguments.Add(source);
            arguments.Add("-an");
            arguments.Add("-sn");
            arguments.Add("-frames:v");
            arguments.Add("1");
            if (filter != null)
            {
                arguments.Add("-vf");
                arguments.Add(filter);
            }
            arguments.Add("-f");
            arguments.Add("image2");
            arguments.Add("-c:v");
            arguments.Add("png");
            arguments.Add(file);

            try
            {
                string output;
                string error;
                if (Run("ffmpeg", arguments, FrameTimeout, out output, out error) != 0 || !File.Exists(file) || new FileInfo(file).Length == 0)
                {
                    return null;
                }
                return Android.Graphics.BitmapFactory.DecodeFile(file);
            }
            finally
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Writes seconds of ffmpeg's test pattern as H.264 in an MP4 (or 3GP) container.
        /// </summary>
        internal static bool WriteTestVideo(string path, int width, int height, int frameRate, double seconds, string container)
        {
            // x264 with 4:2:0 chroma wants even sizes.
            width = Math.Max(2, width - width % 2);
            height = Math.Max(2, height - height % 2);
            var arguments = new List<string>
            {
                "-nostdin", "-v", "error", "-y",
                "-f", "lavfi",
                "-i", string.Format(CultureInfo.InvariantCulture, "testsrc=size={0}x{1}:rate={2}", width, height, frameRate),
                "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture),
                "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p",
                "-f", container,
                path
            };
            string output;
            string error;
            if (Run("ffmpeg", arguments, RecordTimeout, out output, out error) != 0)
            {
                Console.WriteLine("[MediaRecorder] ffmpeg failed: " + error.Trim());
                return false;
            }
            return File.Exists(path);
        }

        /// <summary>
        /// Sets the display matrix of the video track's tkhd box, as Android's MPEG4 writer does
        /// for an orientation hint (read back as VideoRotation). Done on the written file, since
        /// ffmpeg's ways of setting it differ between versions.
        /// </summary>
        internal static bool SetVideoRotation(string path, int degrees)
        {
            int a, b, c, d;
            switch (degrees)
            {
                case 90:
                    a = 0; b = 0x10000; c = -0x10000; d = 0;
                    break;
                case 180:
                    a = -0x10000; b = 0; c = 0; d = -0x10000;
                    break;
                case 270:
                    a = 0; b = -0x10000; c = 0x10000; d = 0;
                    break;
                default:
                    a = 0x10000; b = 0; c = 0; d = 0x10000;
                    break;
            }

            var data = File.ReadAllBytes(path);
            var patched = false;
            foreach (var moov in Boxes(data, 0, data.Length, "moov"))
            {
                foreach (var trak in Boxes(data, moov.Item1, moov.Item2, "trak"))
                {
                    var isVideo = false;
                    foreach (var mdia in Boxes(data, trak.Item1, trak.Item2, "mdia"))
                    {
                        foreach (var hdlr in Boxes(data, mdia.Item1, mdia.Item2, "hdlr"))
                        {
                            isVideo |= hdlr.Item1 + 12 <= hdlr.Item2 && data[hdlr.Item1 + 8] == 'v' && data[hdlr.Item1 + 9] == 'i' && data[hdlr.Item1 + 10] == 'd' && data[hdlr.Item1 + 11] == 'e';
                        }
                    }
                    if (!isVideo)
                    {
                        continue;
                    }
                    foreach (var tkhd in Boxes(data, trak.Item1, trak.Item2, "tkhd"))
                    {
                        // version and flags, then times, track id and duration (longer in version
                        // 1), reserved, layer, group, volume, reserved, then the 3x3 matrix.
                        var matrix = tkhd.Item1 + 4 + (data[tkhd.Item1] == 1 ? 32 : 20) + 8 + 8;
                        if (matrix + 36 > tkhd.Item2)
                        {
                            continue;
                        }
                        WriteInt32(data, matrix, a);
                        WriteInt32(data, matrix + 4, b);
                        WriteInt32(data, matrix + 8, 0);
                        WriteInt32(data, matrix + 12, c);
                        WriteInt32(data, matrix + 16, d);
                        WriteInt32(data, matrix + 20, 0);
                        WriteInt32(data, matrix + 24, 0);
                        WriteInt32(data, matrix + 28, 0);
                        WriteInt32(data, matrix + 32, 0x40000000);
                        patched = true;
                    }
                }
            }
            if (patched)
            {
                File.WriteAllBytes(path, data);
            }
            return patched;
        }

        /// <summary>
        /// The content ranges (start, end) of the ISO media boxes of a type between start and end.
        /// </summary>
        static IEnumerable<Tuple<int, int>> Boxes(byte[] data, int start, int end, string type)
        {
            var position = start;
            while (position + 8 <= end)
            {
                long size = ((long)data[position] << 24) | ((long)data[position + 1] << 16) | ((long)data[position + 2] << 8) | data[position + 3];
                var header = 8;
                if (size == 1)
                {
                    if (position + 16 > end)
                    {
                        yield break;
                    }
                    size = 0;
                    for (var i = 0; i < 8; i++)
                    {
                        size = (size << 8) | data[position + 8 + i];
                    }
                    header = 16;
                }
                else if (size == 0)
                {
                    size = end - position;
                }
                if (size < header || position + size > end)
                {
                    yield break;
                }
                var name = System.Text.Encoding.ASCII.GetString(data, position + 4, 4);
                if (name == type)
                {
                    yield return Tuple.Create(position + header, (int)(position + size));
                }
                position += (int)size;
            }
        }

        static void WriteInt32(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
        }

        static bool IsAttachedPicture(JsonElement stream)
        {
            JsonElement disposition;
            return stream.TryGetProperty("disposition", out disposition) && NumberOf(disposition, "attached_pic") == 1;
        }

        /// <summary>
        /// Clockwise display rotation as Android reports it: from the display matrix ffprobe shows
        /// (counter-clockwise), or from an older ffprobe's "rotate" tag.
        /// </summary>
        static int RotationOf(JsonElement stream)
        {
            JsonElement sideData;
            if (stream.TryGetProperty("side_data_list", out sideData) && sideData.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in sideData.EnumerateArray())
                {
                    var rotation = NumberOf(item, "rotation");
                    if (rotation != null)
                    {
                        return Normalise(-rotation.Value);
                    }
                }
            }
            JsonElement tags;
            if (stream.TryGetProperty("tags", out tags))
            {
                var rotate = NumberOf(tags, "rotate");
                if (rotate != null)
                {
                    return Normalise(rotate.Value);
                }
            }
            return 0;
        }

        static int Normalise(double degrees)
        {
            var whole = (int)Math.Round(degrees) % 360;
            return whole < 0 ? whole + 360 : whole;
        }

        static string StringOf(JsonElement element, string name)
        {
            JsonElement value;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out value))
            {
                return null;
            }
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        static double? NumberOf(JsonElement element, string name)
        {
            JsonElement value;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out value))
            {
                return null;
            }
            double number;
            if (value.ValueKind == JsonValueKind.Number)
            {
                return value.GetDouble();
            }
            if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
            return null;
        }
    }
}

namespace Android.Provider
{
    /// <summary>
    /// Thumbnail sizes for ThumbnailUtils.CreateVideoThumbnail, with Android's values.
    /// </summary>
    public enum ThumbnailKind
    {
        MiniKind = 1,
        FullScreenKind = 2,
        MicroKind = 3
    }
}

namespace Android.Graphics
{
    /// <summary>
    /// An animated GIF, decoded with SkiaSharp: its duration, the time to show, and drawing the
    /// frame for that time into a Canvas.
    /// </summary>
    public class Movie : Java.Lang.Object
    {
        readonly byte[] _data;
        readonly int[] _frameStarts;
        readonly int[] _requiredFrames;
        readonly int _duration;
        readonly int _width;
        readonly int _height;
        readonly SKBitmap[] _frames;
        Bitmap _shown;
        int _shownIndex = -1;
        int _time;

        Movie(byte[] data, SKCodec codec)
        {
            _data = data;
            _width = codec.Info.Width;
            _height = codec.Info.Height;
            var infos = codec.FrameInfo;
            var count = Math.Max(1, infos.Length);
            _frameStarts = new int[count];
            _requiredFrames = new int[count];
            _frames = new SKBitmap[count];
            var time = 0;
            for (var i = 0; i < infos.Length; i++)
            {
                _frameStarts[i] = time;
                _requiredFrames[i] = infos[i].RequiredFrame;
                time += Math.Max(0, infos[i].Duration);
            }
            if (infos.Length == 0)
            {
                _requiredFrames[0] = -1;
            }
            _duration = time;
        }

        /// <summary>
        /// The GIF read from the stream, or null when it is no GIF.
        /// </summary>
        public static Movie DecodeStream(System.IO.Stream @is)
        {
            if (@is == null)
            {
                return null;
            }
            byte[] data;
            using (var memory = new MemoryStream())
            {
                @is.CopyTo(memory);
                data = memory.ToArray();
            }
            using (var codec = SKCodec.Create(new MemoryStream(data)))
            {
                if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Gif)
                {
                    return null;
                }
                return new Movie(data, codec);
            }
        }

        /// <summary>
        /// The length of one loop in milliseconds (0 for a still GIF).
        /// </summary>
        public int Duration()
        {
            return _duration;
        }

        /// <summary>
        /// Sets the time (in milliseconds, within Duration) whose frame Draw shows; true when that
        /// is another frame than before.
        /// </summary>
        public bool SetTime(int relativeMilliseconds)
        {
            var before = FrameAt(_time);
            _time = Math.Max(0, Math.Min(relativeMilliseconds, _duration));
            return FrameAt(_time) != before;
        }

        /// <summary>
        /// Draws the frame for the set time with its top left corner at x, y.
        /// </summary>
        public void Draw(Canvas canvas, float x, float y)
        {
            var index = FrameAt(_time);
            if (index != _shownIndex || _shown == null)
            {
                var frame = Decode(index);
                if (frame == null)
                {
                    return;
                }
                using (var image = SKImage.FromBitmap(frame))
                using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    var bytes = png.ToArray();
                    _shown = BitmapFactory.DecodeByteArray(bytes, 0, bytes.Length);
                }
                _shownIndex = index;
            }
            if (_shown != null)
            {
                canvas.DrawBitmap(_shown, x, y, null);
            }
        }

        int FrameAt(int time)
        {
            var index = 0;
            for (var i = 0; i < _frameStarts.Length; i++)
            {
                if (_frameStarts[i] <= time)
                {
                    index = i;
                }
            }
            return index;
        }

        /// <summary>
        /// The full picture at a frame: the frames it builds on are decoded first.
        /// </summary>
        SKBitmap Decode(int index)
        {
            if (_frames[index] != null)
            {
                return _frames[index];
            }
            var required = _requiredFrames[index];
            SKBitmap prior = required >= 0 && required < index ? Decode(required) : null;
            var info = new SKImageInfo(_width, _height, SKColorType.Rgba8888, SKAlphaType.Premul);
            var bitmap = new SKBitmap(info);
            if (prior != null)
            {
                prior.CopyTo(bitmap);
            }
            else
            {
                bitmap.Erase(SKColors.Transparent);
            }
            using (var codec = SKCodec.Create(new MemoryStream(_data)))
            {
                var options = new SKCodecOptions(index, prior != null ? required : -1);
                var result = codec.GetPixels(info, bitmap.GetPixels(), options);
                if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
                {
                    bitmap.Dispose();
                    return null;
                }
            }
            _frames[index] = bitmap;
            return bitmap;
        }
    }
}
