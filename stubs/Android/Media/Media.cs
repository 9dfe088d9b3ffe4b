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
using System.Text;
using Android.Content;
using Android.Views;
using SkiaSharp;

namespace Android.Media
{
    public enum Stream
    {
        Music = 3
    }

    /// <summary>Keys for MediaMetadataRetriever.ExtractMetadata, with Android's values.</summary>
    public enum MetadataKey
    {
        Duration = 9,
        VideoWidth = 18,
        VideoHeight = 19,
        VideoRotation = 24
    }

    public enum MediaInfo
    {
        VideoRenderingStart = 3
    }

    public enum VideoSource
    {
        Camera = 1
    }

    public enum OutputFormat
    {
        Mpeg4 = 2
    }

    public enum VideoEncoder
    {
        H264 = 2
    }

    public enum CamcorderQuality
    {
        Q480p = 4,
        Q720p = 5
    }

    /// <summary>
    /// Plays nothing, but keeps Android's player states and a clock that runs with wall time while
    /// started. Prepared, Info, Error and Completion come on the looper of the thread that made it.
    /// </summary>
    public class MediaPlayer : Java.Lang.Object
    {
        enum State
        {
            Idle, Initialized, Prepared, Started, Paused, Stopped, PlaybackCompleted, Error, End
        }

        readonly object _lock = new object();
        readonly Android.OS.Handler _handler = new Android.OS.Handler(Android.OS.Looper.MyLooper() ?? Android.OS.Looper.MainLooper);
        readonly Stopwatch _clock = new Stopwatch();
        State _state;
        string _source;
        long _endMs;
        bool _hasVideo;
        Surface _surface;
        bool _rendered;
        long _position;
        int _generation;
        int _clockToken;

        public class InfoEventArgs : EventArgs
        {
            public MediaInfo What { get; set; }
        }

        /// <summary>Arguments of the Error event; setting Handled false raises Completion next.</summary>
        public class ErrorEventArgs : EventArgs
        {
            public bool Handled { get; set; }
        }

        public event EventHandler Prepared;
        public event EventHandler Completion;
        public event EventHandler<InfoEventArgs> Info;
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>A prepared player for the URI, or null when it cannot be read.</summary>
        public static MediaPlayer Create(Context context, Android.Net.Uri uri)
        {
            try
            {
                var player = new MediaPlayer();
                player.SetDataSource(context, uri);
                player.Prepare();
                return player;
            }
            catch (Java.IO.IOException)
            {
                return null;
            }
        }

        public bool IsPlaying
        {
            get { return Read(() => _state == State.Started); }
        }

        /// <summary>The playback position in milliseconds.</summary>
        public int CurrentPosition
        {
            get { return Read(() => (int)Position()); }
        }

        /// <summary>Sets a file path, file URI or URL to play.</summary>
        public void SetDataSource(Context context, Android.Net.Uri uri)
        {
            SetSource(uri.Scheme == "file" ? uri.Path : uri.ToString());
        }

        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
            SetSource(fd.Path);
        }

        /// <summary>Probes the source and raises Prepared; throws Java.IO.IOException for no media.</summary>
        public void Prepare()
        {
            lock (_lock)
            {
                if (!Check("prepare", State.Initialized, State.Stopped))
                {
                    return;
                }
                var probe = MediaTools.Probe(_source);
                if (probe == null)
                {
                    _state = State.Error;
                    throw new Java.IO.IOException("Prepare failed.: status=0x1");
                }
                long duration;
                _endMs = long.TryParse(probe.GetValueOrDefault(MetadataKey.Duration), out duration) ? duration : long.MaxValue;
                _hasVideo = probe.ContainsKey(MetadataKey.VideoWidth);
                _state = State.Prepared;
                _position = 0;
                _rendered = false;
                Post(() => Prepared?.Invoke(this, EventArgs.Empty));
            }
        }

        /// <summary>Starts or resumes playback (from 0 after the end).</summary>
        public void Start()
        {
            lock (_lock)
            {
                if (Check("start", State.Prepared, State.Started, State.Paused, State.PlaybackCompleted) && _state != State.Started)
                {
                    _position = _position >= _endMs ? 0 : _position;
                    _state = State.Started;
                    StartClock();
                    Console.WriteLine("[MediaPlayer] play " + _source);
                    Render();
                }
            }
        }

        public void Pause()
        {
            lock (_lock)
            {
                if (Check("pause", State.Started, State.Paused, State.PlaybackCompleted) && _state == State.Started)
                {
                    Halt(State.Paused);
                    Console.WriteLine("[MediaPlayer] pause " + _source);
                }
            }
        }

        /// <summary>Stops playback; the player must be prepared again to start.</summary>
        public void Stop()
        {
            lock (_lock)
            {
                if (Check("stop", State.Prepared, State.Started, State.Paused, State.PlaybackCompleted, State.Stopped) && _state != State.Stopped)
                {
                    Halt(State.Stopped);
                    _position = 0;
                    Console.WriteLine("[MediaPlayer] stop " + _source);
                }
            }
        }

        public void SeekTo(int msec)
        {
            lock (_lock)
            {
                if (Check("seekTo", State.Prepared, State.Started, State.Paused, State.PlaybackCompleted))
                {
                    _position = Math.Min(Math.Max(0, msec), _endMs);
                    if (_state == State.Started)
                    {
                        StartClock();
                    }
                }
            }
        }

        /// <summary>Back to Idle, dropping the surface and pending events.</summary>
        public void Reset()
        {
            lock (_lock)
            {
                Settle();
                Halt(State.Idle);
                _generation++;
                _position = 0;
                _surface = null;
            }
        }

        /// <summary>Ends the player for good; later calls throw Java.Lang.IllegalStateException.</summary>
        public void Release()
        {
            lock (_lock)
            {
                Halt(State.End);
                _generation++;
            }
        }

        public void SetVolume(float leftVolume, float rightVolume)
        {
        }

        public void SetAudioStreamType(Stream streamtype)
        {
        }

        /// <summary>Sets the video's surface; a started video then raises Info (VideoRenderingStart).</summary>
        public void SetSurface(Surface surface)
        {
            lock (_lock)
            {
                Settle();
                _surface = surface;
                Render();
            }
        }

        void SetSource(string source)
        {
            lock (_lock)
            {
                if (Check("setDataSource", State.Idle))
                {
                    _source = source;
                    _state = State.Initialized;
                }
            }
        }

        T Read<T>(Func<T> read)
        {
            lock (_lock)
            {
                Settle();
                return read();
            }
        }

        /// <summary>
        /// Whether the player is in one of the allowed states. If not, as on Android, the call is
        /// printed, the player goes to Error and raises Error (then Completion) on the looper.
        /// </summary>
        bool Check(string operation, params State[] allowed)
        {
            Settle();
            if (Array.IndexOf(allowed, _state) >= 0)
            {
                return true;
            }
            Console.WriteLine("[MediaPlayer] {0} called in state {1}", operation, _state);
            Halt(State.Error);
            Post(() =>
            {
                var args = new ErrorEventArgs { Handled = true };
                Error?.Invoke(this, args);
                if (Error == null || !args.Handled)
                {
                    Completion?.Invoke(this, EventArgs.Empty);
                }
            });
            return false;
        }

        /// <summary>Throws once released; completes a started player whose clock passed the end.</summary>
        void Settle()
        {
            if (_state == State.End)
            {
                throw new Java.Lang.IllegalStateException("MediaPlayer has been released");
            }
            if (_state == State.Started && Position() >= _endMs)
            {
                Halt(State.PlaybackCompleted);
                Post(() => Completion?.Invoke(this, EventArgs.Empty));
            }
        }

        void Render()
        {
            if (_state == State.Started && !_rendered && _surface != null && _hasVideo)
            {
                _rendered = true;
                Post(() => Info?.Invoke(this, new InfoEventArgs { What = MediaInfo.VideoRenderingStart }));
            }
        }

        long Position()
        {
            return _state == State.Started ? Math.Min(_position + _clock.ElapsedMilliseconds, _endMs) : _position;
        }

        /// <summary>Stops the clock and goes to the state.</summary>
        void Halt(State state)
        {
            _position = Position();
            _clock.Reset();
            _clockToken++;
            _state = state;
        }

        /// <summary>Runs the clock, checking on the looper for the end.</summary>
        void StartClock()
        {
            _clock.Restart();
            var token = ++_clockToken;
            Action check = null;
            check = () =>
            {
                lock (_lock)
                {
                    if (token == _clockToken && _state == State.Started && _endMs < long.MaxValue)
                    {
                        Settle();
                        _handler.PostDelayed(check, _endMs - Position() + 1);
                    }
                }
            };
            check();
        }

        /// <summary>Raises an event on the looper unless the player was reset or released.</summary>
        void Post(Action raise)
        {
            var generation = _generation;
            _handler.Post(() =>
            {
                if (generation == _generation)
                {
                    raise();
                }
            });
        }
    }

    /// <summary>Reads a media file's metadata with ffprobe.</summary>
    public class MediaMetadataRetriever : Java.Lang.Object
    {
        Dictionary<MetadataKey, string> _metadata;

        /// <summary>Sets the file to read; throws Java.Lang.RuntimeException when it is no media.</summary>
        public void SetDataSource(string path)
        {
            _metadata = MediaTools.Probe(path);
            if (_metadata == null)
            {
                throw new Java.Lang.RuntimeException("setDataSource failed: status = 0x80000000");
            }
        }

        /// <summary>The value for the key as Android writes it, or null when the file has none.</summary>
        public string ExtractMetadata(MetadataKey keyCode)
        {
            return _metadata?.GetValueOrDefault(keyCode);
        }

        public void Release()
        {
            _metadata = null;
        }
    }

    /// <summary>Thumbnails of videos, made by ffmpeg.</summary>
    public class ThumbnailUtils : Java.Lang.Object
    {
        /// <summary>The first frame: MiniKind at most 512 pixels, MicroKind 96x96; null for no video.</summary>
        public static Android.Graphics.Bitmap CreateVideoThumbnail(string filePath, Android.Provider.ThumbnailKind kind)
        {
            var filter = kind == Android.Provider.ThumbnailKind.MicroKind
                ? "scale=96:96:force_original_aspect_ratio=increase,crop=96:96"
                : "scale=w='min(iw,iw*512/max(iw,ih))':h='min(ih,ih*512/max(iw,ih))'";
            var png = MediaTools.Run("ffmpeg", "-v", "quiet", "-i", filePath, "-frames:v", "1", "-vf", filter, "-f", "image2pipe", "-c:v", "png", "-");
            return png == null ? null : Android.Graphics.BitmapFactory.DecodeByteArray(png, 0, png.Length);
        }
    }

    /// <summary>Records a video: Stop writes ffmpeg's test pattern for the recorded length.</summary>
    public class MediaRecorder : Java.Lang.Object
    {
        readonly Stopwatch _clock = new Stopwatch();
        Android.Hardware.Camera _camera;
        int _width = 176;
        int _height = 144;
        int _frameRate = 30;
        int _maxDurationMs;
        string _path;

        public void SetCamera(Android.Hardware.Camera c)
        {
            _camera = c;
        }

        public void SetVideoSource(VideoSource video_source)
        {
        }

        public void SetOutputFormat(OutputFormat output_format)
        {
        }

        public void SetVideoEncoder(VideoEncoder video_encoder)
        {
        }

        public void SetVideoEncodingBitRate(int bitRate)
        {
        }

        public void SetVideoFrameRate(int rate)
        {
            _frameRate = rate;
        }

        public void SetVideoSize(int width, int height)
        {
            // x264 wants even sizes.
            _width = width & ~1;
            _height = height & ~1;
        }

        public void SetOutputFile(string path)
        {
            _path = path;
        }

        public void SetMaxDuration(int max_duration_ms)
        {
            _maxDurationMs = max_duration_ms;
        }

        /// <summary>The rotation hint is not written into the file.</summary>
        public void SetOrientationHint(int degrees)
        {
        }

        /// <summary>Opens the output file; throws Java.IO.IOException when it cannot.</summary>
        public void Prepare()
        {
            try
            {
                File.OpenWrite(_path).Dispose();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new Java.IO.IOException(_path + ": open failed: " + ex.Message);
            }
        }

        /// <summary>Starts recording; throws Java.Lang.RuntimeException for a locked camera.</summary>
        public void Start()
        {
            if (_camera != null && !_camera.IsUsableByRecorder)
            {
                throw new Java.Lang.RuntimeException("start failed.");
            }
            _clock.Restart();
            Console.WriteLine("[MediaRecorder] start {0} {1}x{2}", _path, _width, _height);
        }

        /// <summary>Stops recording and writes the video before returning.</summary>
        public void Stop()
        {
            if (!_clock.IsRunning)
            {
                throw new Java.Lang.IllegalStateException("stop called in an invalid state");
            }
            Finish(true);
        }

        /// <summary>Ends the recorder (a recording under way is written first).</summary>
        public void Release()
        {
            if (_clock.IsRunning)
            {
                Finish(false);
            }
        }

        /// <summary>Writes the video; with no frame recorded Stop throws, as on Android.</summary>
        void Finish(bool throwOnFailure)
        {
            _clock.Stop();
            var seconds = Math.Min(_clock.Elapsed.TotalSeconds, _maxDurationMs > 0 ? _maxDurationMs / 1000.0 : double.MaxValue);
            Console.WriteLine("[MediaRecorder] stop {0} {1:0.0}s", _path, seconds);
            if (seconds * _frameRate < 1 || MediaTools.Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi",
                "-i", string.Format(CultureInfo.InvariantCulture, "testsrc=size={0}x{1}:rate={2}", _width, _height, _frameRate),
                "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture),
                "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-f", "mp4", _path) == null)
            {
                File.Delete(_path);
                if (throwOnFailure)
                {
                    throw new Java.Lang.RuntimeException("stop failed.");
                }
            }
        }
    }

    /// <summary>The recording settings of the back camera for a quality.</summary>
    public class CamcorderProfile : Java.Lang.Object
    {
        public static CamcorderProfile Get(CamcorderQuality quality)
        {
            var high = quality == CamcorderQuality.Q720p;
            return new CamcorderProfile { VideoFrameWidth = high ? 1280 : 720, VideoFrameHeight = high ? 720 : 480, VideoFrameRate = 30, VideoBitRate = high ? 10000000 : 2000000 };
        }

        public int VideoFrameWidth { get; set; }
        public int VideoFrameHeight { get; set; }
        public int VideoFrameRate { get; set; }
        public int VideoBitRate { get; set; }
    }

    /// <summary>Runs ffprobe and ffmpeg.</summary>
    internal static class MediaTools
    {
        /// <summary>
        /// Runs a tool with its standard input closed (ffmpeg would otherwise read the device's
        /// commands); its standard output, or null when it failed.
        /// </summary>
        internal static byte[] Run(string tool, params string[] arguments)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            using (var process = Process.Start(info))
            using (var output = new MemoryStream())
            {
                process.StandardInput.Close();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return process.ExitCode == 0 ? output.ToArray() : null;
            }
        }

        /// <summary>Duration, first video's size and rotation; null for no audio or video.</summary>
        internal static Dictionary<MetadataKey, string> Probe(string source)
        {
            var output = Run("ffprobe", "-v", "quiet", "-of", "default=nw=1", "-show_entries",
                "stream=codec_type,width,height:stream_side_data=rotation:format=format_name,duration", source);
            var probe = new Dictionary<MetadataKey, string>();
            var found = false;
            foreach (var line in Encoding.UTF8.GetString(output ?? new byte[0]).Split('\n'))
            {
                var pair = line.Trim().Split('=', 2);
                var value = pair[pair.Length - 1];
                double number;
                var isNumber = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                switch (pair[0])
                {
                    case "codec_type":
                        found |= value == "audio" || value == "video";
                        break;
                    case "width":
                    case "height":
                        probe.TryAdd(pair[0] == "width" ? MetadataKey.VideoWidth : MetadataKey.VideoHeight, value);
                        break;
                    case "rotation":
                        // ffprobe turns the display matrix counter-clockwise, Android clockwise.
                        probe.TryAdd(MetadataKey.VideoRotation, ((720 - (int)Math.Round(number)) % 360).ToString(CultureInfo.InvariantCulture));
                        break;
                    case "duration" when isNumber:
                        probe[MetadataKey.Duration] = Math.Round(number * 1000).ToString(CultureInfo.InvariantCulture);
                        break;
                    case "format_name":
                        // Still images and GIFs are no media to play.
                        found &= value != "gif" && value != "image2" && !value.EndsWith("_pipe", StringComparison.Ordinal);
                        break;
                }
            }
            if (probe.ContainsKey(MetadataKey.VideoWidth))
            {
                probe.TryAdd(MetadataKey.VideoRotation, "0");
            }
            return found ? probe : null;
        }
    }
}

namespace Android.Provider
{
    /// <summary>Thumbnail sizes for ThumbnailUtils.CreateVideoThumbnail, with Android's values.</summary>
    public enum ThumbnailKind
    {
        MiniKind = 1,
        MicroKind = 3
    }
}

namespace Android.Graphics
{
    /// <summary>An animated GIF decoded with SkiaSharp, drawn at a set time into a Canvas.</summary>
    public class Movie : Java.Lang.Object
    {
        readonly Bitmap[] _frames;
        readonly int[] _starts;
        readonly int _duration;
        int _time;

        Movie(SKCodec codec)
        {
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height);
            var frames = codec.FrameInfo;
            _frames = new Bitmap[Math.Max(1, frames.Length)];
            _starts = new int[_frames.Length];
            for (var i = 0; i < _frames.Length; i++)
            {
                // A frame is drawn over the one it builds on.
                var required = i < frames.Length ? frames[i].RequiredFrame : -1;
                var bitmap = required >= 0 ? _frames[required].Native.Copy() : new SKBitmap(info);
                if (required < 0)
                {
                    bitmap.Erase(SKColors.Transparent);
                }
                codec.GetPixels(info, bitmap.GetPixels(), new SKCodecOptions(i, required));
                _frames[i] = new Bitmap(bitmap);
                _starts[i] = _duration;
                _duration += i < frames.Length ? Math.Max(0, frames[i].Duration) : 0;
            }
        }

        /// <summary>The GIF read from the stream, or null when it is no GIF.</summary>
        public static Movie DecodeStream(System.IO.Stream @is)
        {
            var data = new MemoryStream();
            @is.CopyTo(data);
            data.Position = 0;
            using (var codec = SKCodec.Create(data))
            {
                return codec == null || codec.EncodedFormat != SKEncodedImageFormat.Gif ? null : new Movie(codec);
            }
        }

        /// <summary>The length of one loop in milliseconds (0 for a still GIF).</summary>
        public int Duration()
        {
            return _duration;
        }

        /// <summary>Sets the time whose frame Draw shows; true when that is another frame.</summary>
        public bool SetTime(int relativeMilliseconds)
        {
            var before = FrameAt(_time);
            _time = Math.Max(0, Math.Min(relativeMilliseconds, _duration));
            return FrameAt(_time) != before;
        }

        public void Draw(Canvas canvas, float x, float y)
        {
            canvas.DrawBitmap(_frames[FrameAt(_time)], x, y, null);
        }

        int FrameAt(int time)
        {
            return Array.FindLastIndex(_starts, start => start <= time);
        }
    }
}
