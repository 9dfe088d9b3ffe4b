// Stand-in for the app's web API (POST /api/v1/message/parse and /api/v1/slices/more), for Giphy's
// search API (GET /v1/gifs/search, reached as a proxy request through http_proxy) and for the hosts
// that serve their clips and stills. Every answer is computed from the request; the media are made
// with ffmpeg on first request (a short video or still showing the word) and kept in a temp folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dravevik.Stubs.Server
{
    /// <summary>
    /// One HttpListener in place of the app's API, Giphy and their media hosts. Usable in-process
    /// (Start/Stop) or through Program.Main.
    /// </summary>
    public class StandInServer : IDisposable
    {
        public const int DefaultPort = 8089;

        /// <summary>Clips given for each word by message/parse.</summary>
        public const int ParseSlicesPerWord = 3;

        /// <summary>Clips given by slices/more when the body has no limit.</summary>
        public const int MoreSlicesLimit = 5;

        /// <summary>Length of every generated video, in seconds.</summary>
        public const double ClipSeconds = 2.0;

        private const double FadeSeconds = 0.5;
        private const int MaxLimit = 50;
        private const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf";

        /// <summary>File names (without extension) that are drawn at 320x180; all others at 480x270.</summary>
        private static readonly HashSet<string> _smallNames = new HashSet<string> { "low", "thumbnail", "downsized_still", "fixed_width_small" };

        /// <summary>File names too generic to label a foreign clip; its folder name is used instead.</summary>
        private static readonly HashSet<string> _genericNames = new HashSet<string> { "low", "high", "thumbnail", "screenshot", "original", "original_still", "downsized_still", "fixed_width_small", "video", "index" };

        private static readonly Dictionary<string, string> _contentTypes = new Dictionary<string, string>
        {
            { ".mp4", "video/mp4" }, { ".m4v", "video/x-m4v" }, { ".gif", "image/gif" }, { ".jpg", "image/jpeg" }, { ".png", "image/png" }
        };

        private readonly ConcurrentDictionary<string, Lazy<Task<string>>> _making = new ConcurrentDictionary<string, Lazy<Task<string>>>();
        private HttpListener _listener;
        private Task _loop;

        /// <summary>
        /// Creates a server that keeps its media in a folder of the system temp folder.
        /// </summary>
        public StandInServer()
        {
            MediaFolder = Path.Combine(Path.GetTempPath(), "standin-server-media");
            Log = Console.Out;
        }

        /// <summary>Port listened on; set by Start.</summary>
        public int Port { get; private set; }

        /// <summary>Where made clips and stills are cached; may be changed before the first media request.</summary>
        public string MediaFolder { get; set; }

        /// <summary>Where each request line is printed; null for silence.</summary>
        public TextWriter Log { get; set; }

        /// <summary>The prefixes actually registered, e.g. "http://+:8089/".</summary>
        public IReadOnlyList<string> Prefixes { get; private set; }

        public bool IsRunning
        {
            get { return _listener != null && _listener.IsListening; }
        }

        /// <summary>The server's own address, "http://127.0.0.1:PORT".</summary>
        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>What the app's DeveloperAPICustomEndpoint should be set to.</summary>
        public string ApiEndpoint
        {
            get { return BaseUrl + "/api/v1"; }
        }

        /// <summary>
        /// Starts listening on http://+:PORT/ (falling back to 127.0.0.1 and localhost if the
        /// wildcard is refused). A port of 0 or less picks a free one.
        /// </summary>
        public void Start(int port = DefaultPort)
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("The stand-in server is already running on port " + Port);
            }
            Port = port > 0 ? port : FreePort();
            var p = Port.ToString(CultureInfo.InvariantCulture);
            try
            {
                _listener = Listen("http://+:" + p + "/");
            }
            catch (HttpListenerException)
            {
                _listener = Listen("http://127.0.0.1:" + p + "/", "http://localhost:" + p + "/");
            }
            Prefixes = _listener.Prefixes.ToList();
            var listener = _listener;
            _loop = Task.Run(() => AcceptLoop(listener));
        }

        /// <summary>
        /// Stops listening; requests in progress are abandoned. Made media stay cached on disk.
        /// </summary>
        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
            {
                try
                {
                    listener.Stop();
                    listener.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                try
                {
                    _loop?.Wait(TimeSpan.FromSeconds(5));
                }
                catch (AggregateException)
                {
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static HttpListener Listen(params string[] prefixes)
        {
            var listener = new HttpListener();
            foreach (var prefix in prefixes)
            {
                listener.Prefixes.Add(prefix);
            }
            listener.Start();
            return listener;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    break;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private async Task Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string body = null;
                if (request.HasEntityBody)
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    {
                        body = await reader.ReadToEndAsync().ConfigureAwait(false);
                    }
                }
                Log?.WriteLine("[server] {0} {1}{2}", request.HttpMethod, FullUrl(request), Summary(body));
                await Route(request, response, body).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log?.WriteLine("[server] {0} {1} failed: {2}", request.HttpMethod, FullUrl(request), e.Message);
                try
                {
                    WriteJson(response, 500, Error(500, "internal_error", e.Message));
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task Route(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var path = request.Url.AbsolutePath;
            var method = request.HttpMethod.ToUpperInvariant();
            var isApi = path == "/api/v1/message/parse" || path == "/api/v1/slices/more";
            var isGiphy = path == "/v1/gifs/search";
            var isMedia = _contentTypes.ContainsKey(Path.GetExtension(path).ToLowerInvariant());

            if ((isApi && method != "POST") || ((isGiphy || isMedia) && method != "GET" && method != "HEAD"))
            {
                WriteJson(response, 405, Error(405, "method_not_allowed", method + " is not allowed on " + path));
            }
            else if (path == "/api/v1/message/parse")
            {
                ParseMessage(request, response, body);
            }
            else if (path == "/api/v1/slices/more")
            {
                MoreSlices(request, response, body);
            }
            else if (isGiphy)
            {
                GiphySearch(request, response);
            }
            else if (isMedia)
            {
                await ServeMedia(request, response, method == "HEAD").ConfigureAwait(false);
            }
            else
            {
                WriteJson(response, 404, Error(404, "not_found", "Nothing at " + path));
            }
        }

        #region The app's API

        /// <summary>
        /// message/parse: the sentence's words in order, each with a duration from its length and
        /// the first clips of its series.
        /// </summary>
        private void ParseMessage(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var json = ReadJson(body);
            var message = json?["message"]?.Type == JTokenType.String ? (string)json["message"] : null;
            if (message == null)
            {
                WriteJson(response, 400, Error(400, "bad_request", "The body must be a JSON object with a string \"message\"."));
                return;
            }
            var words = Words(message);
            if (words.Count == 0)
            {
                WriteJson(response, 400, Error(400, "no_words", "The message \"" + message + "\" has no word in it."));
                return;
            }

            var server = ServerUrl(request);
            var sequence = new JArray();
            var total = 0.0;
            foreach (var word in words)
            {
                var key = word.ToLowerInvariant();
                var duration = WordDuration(word);
                total += duration;
                var slices = new JArray(Enumerable.Range(1, ParseSlicesPerWord).Select(n => Slice(server, key, n)));
                sequence.Add(new JObject
                {
                    { "word", word },
                    { "duration", duration },
                    { "type", "video" },
                    { "result", new JObject { { "id", "Word::" + key }, { "slices", slices } } }
                });
            }
            total = Math.Round(total, 2);
            var meta = new JObject
            {
                { "total_duration", total },
                { "fadeout_start", Math.Round(Math.Max(0, total - FadeSeconds), 2) },
                { "fadeout_duration", FadeSeconds }
            };
            WriteJson(response, 200, new JObject
            {
                { "status", 200 },
                { "message", "OK" },
                { "content", new JObject { { "meta", meta }, { "sequence", sequence } } }
            });
        }

        /// <summary>
        /// slices/more: the next clips of the word's series whose ids are not in "exclude",
        /// honouring "limit" (default MoreSlicesLimit) and "offset" (default 0).
        /// </summary>
        private void MoreSlices(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            var json = ReadJson(body);
            var word = json?["word"]?.Type == JTokenType.String ? (string)json["word"] : null;
            var key = word == null ? "" : string.Concat(Words(word)).ToLowerInvariant();
            if (key.Length == 0)
            {
                WriteJson(response, 400, Error(400, "bad_request", "The body must be a JSON object with a \"word\" that has letters or digits."));
                return;
            }
            var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (json["exclude"] is JArray excluded)
            {
                exclude.UnionWith(excluded.Select(token => token.ToString()));
            }
            var limit = Clamp(IntOf(json["limit"]), MoreSlicesLimit, MaxLimit);
            var offset = Clamp(IntOf(json["offset"]), 0, 100000);

            var server = ServerUrl(request);
            var content = new JArray();
            var skipped = 0;
            for (var n = 1; content.Count < limit; n++)
            {
                if (exclude.Contains(SliceId(key, n)))
                {
                    continue;
                }
                if (skipped < offset)
                {
                    skipped++;
                    continue;
                }
                content.Add(Slice(server, key, n));
            }
            WriteJson(response, 200, new JObject { { "status", 200 }, { "message", "OK" }, { "content", content } });
        }

        /// <summary>
        /// The sentence's words: split on whitespace, everything but letters and digits dropped.
        /// </summary>
        private static List<string> Words(string text)
        {
            return Regex.Split(text, @"\s+")
                .Select(part => new string(part.Where(char.IsLetterOrDigit).ToArray()))
                .Where(part => part.Length > 0)
                .ToList();
        }

        /// <summary>
        /// 0.8 s plus 0.1 s a letter, at most ClipSeconds so that every clip is long enough.
        /// </summary>
        private static double WordDuration(string word)
        {
            return Math.Round(Math.Min(ClipSeconds, 0.8 + 0.1 * word.Length), 2);
        }

        private static string SliceId(string key, int n)
        {
            return "slice-" + key + "-" + n.ToString(CultureInfo.InvariantCulture);
        }

        private static JObject Slice(string server, string key, int n)
        {
            var id = SliceId(key, n);
            var folder = "/media/" + Uri.EscapeDataString(key) + "/" + Uri.EscapeDataString(id) + "/";
            var media = new JObject { { "server_url", server } };
            foreach (var name in new[] { "low.mp4", "high.mp4", "thumbnail.jpg", "screenshot.jpg" })
            {
                media.Add(name, new JObject { { "url", folder + name } });
            }
            return new JObject { { "id", id }, { "media", media } };
        }

        #endregion

        #region Giphy

        /// <summary>
        /// gifs/search: "limit" (default 25, at most 50) entries of the endless series for q from
        /// "offset"; ids giphy-KEY-N with N counted from 1.
        /// </summary>
        private void GiphySearch(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The api_key query parameter is never read, so requests with a missing or wrong key
            // still get results here, unlike Giphy, which rejects a search without a valid
            // api_key; rating and lang are ignored as well.
            var q = request.QueryString["q"] ?? "";
            var key = Regex.Replace(q.ToLowerInvariant(), @"[^\p{L}\p{Nd}]+", "-").Trim('-');
            var limit = Clamp(IntOf(request.QueryString["limit"]), 25, MaxLimit);
            var offset = Clamp(IntOf(request.QueryString["offset"]), 0, 4999);
            var server = BaseUrl;
            var data = new JArray();
            for (var i = 0; key.Length > 0 && i < limit; i++)
            {
                var n = offset + i + 1;
                var id = "giphy-" + key + "-" + n.ToString(CultureInfo.InvariantCulture);
                var folder = server + "/media/" + Uri.EscapeDataString(key) + "/" + Uri.EscapeDataString(id) + "/";
                var frames = ((int)(ClipSeconds * 30)).ToString(CultureInfo.InvariantCulture);
                data.Add(new JObject
                {
                    { "type", "gif" },
                    { "id", id },
                    { "title", q + " " + n.ToString(CultureInfo.InvariantCulture) },
                    { "images", new JObject
                        {
                            { "original", new JObject { { "url", folder + "original.gif" }, { "mp4", folder + "original.mp4" }, { "frames", frames }, { "width", "480" }, { "height", "270" } } },
                            { "original_still", new JObject { { "url", folder + "original_still.jpg" }, { "width", "480" }, { "height", "270" } } },
                            { "downsized_still", new JObject { { "url", folder + "downsized_still.jpg" }, { "width", "320" }, { "height", "180" } } },
                            { "fixed_width_small", new JObject { { "url", folder + "fixed_width_small.jpg" }, { "width", "320" }, { "height", "180" } } }
                        }
                    }
                });
            }
            // The pagination object has only count and offset, with no total_count as Giphy gives,
            // because the series here has no end; meta also lacks Giphy's response_id.
            WriteJson(response, 200, new JObject
            {
                { "data", data },
                { "pagination", new JObject { { "count", data.Count }, { "offset", offset } } },
                { "meta", new JObject { { "status", 200 }, { "msg", "OK" } } }
            });
        }

        #endregion

        #region Media

        /// <summary>
        /// Serves a clip or still, making it first if needed. /media/WORD/ID/NAME.EXT shows WORD
        /// (with ID below, colour from ID); any other path shows its file name, or its folder name
        /// when the file name is generic (low.mp4 and the like), coloured from host and path.
        /// </summary>
        private async Task ServeMedia(HttpListenerRequest request, HttpListenerResponse response, bool headOnly)
        {
            var segments = request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            var file = segments.Length > 0 ? segments[segments.Length - 1] : "";
            var ext = Path.GetExtension(file).ToLowerInvariant();
            var name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
            string label, caption, seed;
            if (segments.Length == 4 && segments[0] == "media")
            {
                label = segments[1];
                caption = segments[2];
                seed = segments[2];
            }
            else
            {
                label = _genericNames.Contains(name) && segments.Length >= 2 ? segments[segments.Length - 2] : Path.GetFileNameWithoutExtension(file);
                caption = request.Url.Host;
                seed = request.Url.Host + request.Url.AbsolutePath;
            }
            if (label.Length == 0)
            {
                label = "clip";
            }
            var small = _smallNames.Contains(name);
            var spec = new MediaSpec { Label = label, Caption = caption, Colour = Colour(seed), Width = small ? 320 : 480, Height = small ? 180 : 270, Extension = ext };

            var path = await Make(spec).ConfigureAwait(false);
            var info = new FileInfo(path);
            long start = 0;
            var length = info.Length;
            var range = Regex.Match(request.Headers["Range"] ?? "", @"^bytes=(\d*)-(\d*)$");
            if (range.Success && (range.Groups[1].Length > 0 || range.Groups[2].Length > 0))
            {
                long first, last;
                if (range.Groups[1].Length == 0)
                {
                    first = Math.Max(0, info.Length - long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture));
                    last = info.Length - 1;
                }
                else
                {
                    first = long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
                    last = range.Groups[2].Length > 0 ? Math.Min(info.Length - 1, long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture)) : info.Length - 1;
                }
                if (first > last || first >= info.Length)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", "bytes */" + info.Length);
                    response.ContentLength64 = 0;
                    return;
                }
                start = first;
                length = last - first + 1;
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + first + "-" + last + "/" + info.Length);
            }
            response.ContentType = _contentTypes[ext];
            response.AddHeader("Accept-Ranges", "bytes");
            response.ContentLength64 = length;
            if (headOnly)
            {
                return;
            }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Seek(start, SeekOrigin.Begin);
                var buffer = new byte[81920];
                while (length > 0)
                {
                    var read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, length)).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }
                    await response.OutputStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    length -= read;
                }
            }
        }

        private class MediaSpec
        {
            public string Label;
            public string Caption;
            public string Colour;
            public int Width;
            public int Height;
            public string Extension;

            public string Key
            {
                get { return string.Join("|", Label, Caption, Colour, Width, Height, Extension); }
            }
        }

        /// <summary>
        /// Path of the made file; made once however many requests ask for it at the same time.
        /// </summary>
        private Task<string> Make(MediaSpec spec)
        {
            var file = Path.Combine(MediaFolder, Hash(spec.Key).Substring(0, 24) + spec.Extension);
            if (File.Exists(file))
            {
                return Task.FromResult(file);
            }
            return _making.GetOrAdd(file, _ => new Lazy<Task<string>>(() => MakeOnce(spec, file))).Value;
        }

        /// <summary>
        /// Runs ffmpeg off the request thread, then forgets the job so that a failure can be retried.
        /// </summary>
        private async Task<string> MakeOnce(MediaSpec spec, string file)
        {
            try
            {
                return await Task.Run(() => RunFfmpeg(spec, file)).ConfigureAwait(false);
            }
            finally
            {
                _making.TryRemove(file, out _);
            }
        }

        private string RunFfmpeg(MediaSpec spec, string file)
        {
            if (File.Exists(file))
            {
                return file;
            }
            Directory.CreateDirectory(MediaFolder);
            var stem = Path.Combine(MediaFolder, Path.GetFileNameWithoutExtension(file) + "." + Guid.NewGuid().ToString("N"));
            var labelFile = stem + ".label.txt";
            var captionFile = stem + ".caption.txt";
            var partFile = stem + spec.Extension;
            File.WriteAllText(labelFile, spec.Label);
            File.WriteAllText(captionFile, spec.Caption);
            try
            {
                var isVideo = spec.Extension == ".mp4" || spec.Extension == ".m4v";
                var isGif = spec.Extension == ".gif";
                var fontSize = (int)Math.Max(10, Math.Min(spec.Height / 3.0, spec.Width * 0.9 / (0.7 * Math.Max(1, spec.Label.Length))));
                var rate = isVideo ? "25" : isGif ? "10" : "1";
                var filter = string.Format(CultureInfo.InvariantCulture,
                    "drawtext=fontfile='{0}':textfile='{1}':expansion=none:fontcolor=white:fontsize={2}:borderw=2:bordercolor=black@0.5:x=(w-text_w)/2:y=(h-text_h)/2-h/16+h/24*sin(PI*t)," +
                    "drawtext=fontfile='{0}':textfile='{3}':expansion=none:fontcolor=white@0.85:fontsize={4}:x=(w-text_w)/2:y=h-text_h-h/12",
                    FontFile, labelFile, fontSize, captionFile, spec.Height / 16);
                var args = new List<string>
                {
                    "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
                    "-f", "lavfi", "-i", string.Format(CultureInfo.InvariantCulture, "color=c=0x{0}:s={1}x{2}:r={3}:d={4}", spec.Colour, spec.Width, spec.Height, rate, isVideo || isGif ? ClipSeconds : 1),
                    "-vf", filter
                };
                if (isVideo)
                {
                    args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p", "-movflags", "+faststart", "-f", "mp4" });
                }
                else if (isGif)
                {
                    args.AddRange(new[] { "-f", "gif" });
                }
                else
                {
                    args.AddRange(new[] { "-frames:v", "1", "-update", "1", "-f", "image2" });
                    if (spec.Extension == ".jpg")
                    {
                        args.AddRange(new[] { "-q:v", "3" });
                    }
                }
                args.Add(partFile);

                var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
                args.ForEach(info.ArgumentList.Add);
                using (var process = Process.Start(info))
                {
                    var stderr = process.StandardError.ReadToEndAsync();
                    process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(120000))
                    {
                        process.Kill(true);
                        throw new TimeoutException("ffmpeg took too long to make " + file);
                    }
                    if (process.ExitCode != 0 || !File.Exists(partFile))
                    {
                        throw new IOException("ffmpeg failed (" + process.ExitCode + ") making " + file + ": " + stderr.Result.Trim());
                    }
                }
                File.Move(partFile, file, true);
                Log?.WriteLine("[server] made {0} ({1}x{2}, \"{3}\")", file, spec.Width, spec.Height, spec.Label);
                return file;
            }
            finally
            {
                foreach (var leftover in new[] { labelFile, captionFile, partFile })
                {
                    try
                    {
                        File.Delete(leftover);
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A darkish, saturated colour picked from the seed's hash, as RRGGBB.
        /// </summary>
        private static string Colour(string seed)
        {
            var hash = SHA1.HashData(Encoding.UTF8.GetBytes(seed));
            var hue = ((hash[0] << 8) | hash[1]) % 360 / 60.0;
            double s = 0.6, v = 0.45 + hash[2] % 20 / 100.0;
            var c = v * s;
            var x = c * (1 - Math.Abs(hue % 2 - 1));
            var m = v - c;
            var rgb = hue < 1 ? new[] { c, x, 0 } : hue < 2 ? new[] { x, c, 0 } : hue < 3 ? new[] { 0, c, x }
                : hue < 4 ? new[] { 0, x, c } : hue < 5 ? new[] { x, 0, c } : new[] { c, 0, x };
            return string.Concat(rgb.Select(part => ((int)Math.Round((part + m) * 255)).ToString("X2", CultureInfo.InvariantCulture)));
        }

        private static string Hash(string text)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The address media links are given on: the Host the request came in on, or the server's
        /// own address for a proxy request (whose Host is the site it was meant for).
        /// </summary>
        private string ServerUrl(HttpListenerRequest request)
        {
            var host = request.Headers["Host"];
            var proxied = request.RawUrl != null && !request.RawUrl.StartsWith("/", StringComparison.Ordinal);
            return proxied || string.IsNullOrEmpty(host) ? BaseUrl : "http://" + host;
        }

        /// <summary>
        /// The URL as the client asked for it: the absolute one of a proxy request, else Host and path.
        /// </summary>
        private static string FullUrl(HttpListenerRequest request)
        {
            var raw = request.RawUrl ?? "";
            return raw.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? raw : "http://" + (request.Headers["Host"] ?? request.Url.Authority) + raw;
        }

        private static JObject ReadJson(string body)
        {
            try
            {
                return string.IsNullOrWhiteSpace(body) ? null : JToken.Parse(body) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static JObject Error(int status, string error, string message)
        {
            return new JObject { { "status", status }, { "error", error }, { "message", message } };
        }

        private static int? IntOf(object value)
        {
            var text = value is JToken token ? (token.Type == JTokenType.Null ? null : token.ToString()) : value as string;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : (int?)null;
        }

        private static int Clamp(int? value, int fallback, int max)
        {
            return Math.Max(0, Math.Min(max, value ?? fallback));
        }

        private static string Summary(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return "";
            }
            var line = Regex.Replace(body, @"\s+", " ").Trim();
            return " " + (line.Length > 120 ? line.Substring(0, 120) + "..." : line);
        }

        private static void WriteJson(HttpListenerResponse response, int status, JToken json)
        {
            var bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        #endregion
    }
}
