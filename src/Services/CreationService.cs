/*
 * Builds videos in a separate process and reports to one client through Android Messenger
 * messages. A client binds and receives this service's Messenger. It then sends a build request
 * carrying a parceled sequence and its own ReplyTo messenger. OnMessage keeps that reply messenger
 * as the client and starts Build on a pool thread with a fresh cancellation token. Build copies
 * the font and soundtrack assets into the sequence's cache folder, fetches and renders each word
 * into its own clip, joins the clips over a looped, faded soundtrack and grabs a thumbnail,
 * calling SetState before each step. A stop message or OnDestroy cancels the token, which Build
 * checks between steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Dravevik.Data;
using Dravevik.Media;
using Dravevik.Models;
using Dravevik.Models.Creation;
using Dravevik.Utils;

namespace Dravevik.Services
{
    /// <summary>
    /// Builds the video of a sequence, in its own process. Clients talk to it through a messenger
    /// with the codes RenderFragment uses; each state is sent as the build enters it.
    /// </summary>
    [Service(Process = ":creation")]
    public class CreationService : Service
    {
        /// <summary>
        /// The build's steps, sent to clients by name.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// SetState sends these by ToString, so renaming a member changes the text clients
            /// receive.
            /// </summary>
            Idle,
            DownloadingFont,
            DownloadingSoundtrack,
            DownloadingWord,
            BuildingWord,
            BuildingDravevik,
            BuildingDravevikThumbnail
        }

        #region Messages

        /// <summary>
        /// Codes 1, 2 and 9 arrive from the client; 10, 11, 20 and 21 go back to it, so both sides
        /// must agree on each number.
        /// </summary>
        private const int MessageRequestCurrentState = 1;
        private const int MessageBuildDravevik = 2;
        private const int MessageBuildDravevikStop = 9;
        private const int MessageCurrentState = 10;
        private const int MessageBuiltDravevik = 11;
        private const int MessageAssemblyWordFailure = 20;
        private const int MessageAssemblyDravevikFailure = 21;

        /// <summary>
        /// A Handler made without a looper uses the looper of the thread that builds it, so
        /// messages are handled on the thread that runs OnBind.
        /// </summary>
        private class IncomingHandler : Handler
        {
            readonly CreationService _service;

            public IncomingHandler(CreationService service)
            {
                _service = service;
            }

            public override void HandleMessage(Message msg)
            {
                _service.OnMessage(msg);
            }
        }

        #endregion

        #region Variables

        Messenger _messenger;
        /// <summary>
        /// The last ReplyTo seen; it is replaced by each state or build request, and Send drops
        /// messages while it is null.
        /// </summary>
        Messenger _client;
        /// <summary>
        /// Replaced on each build request, so a stop or OnDestroy cancels only the newest build's
        /// token.
        /// </summary>
        CancellationTokenSource _cancellation;
        State _state = State.Idle;
        /// <summary>
        /// The word index for the word steps and 0 otherwise; kept with _state so a late state
        /// request can be answered.
        /// </summary>
        int _stateSlice;

        #endregion

        public override IBinder OnBind(Intent intent)
        {
            // A new handler and messenger on each bind; the returned binder is what the client
            // wraps to send requests.
            _messenger = new Messenger(new IncomingHandler(this));
            return _messenger.Binder;
        }

        public override void OnDestroy()
        {
            if (_cancellation != null)
            {
                // The token is not passed to the mixer, so a mixer call in progress runs to its
                // end before Build sees the cancellation.
                _cancellation.Cancel();
            }
            base.OnDestroy();
        }

        private void OnMessage(Message msg)
        {
            switch (msg.What)
            {
                case MessageRequestCurrentState:
                    // Only records the sender and replays the last state, which lets a client
                    // resync after it rebinds.
                    _client = msg.ReplyTo;
                    SetState(_state, _stateSlice);
                    break;

                case MessageBuildDravevik:
                    _client = msg.ReplyTo;
                    // Without the parcel's class loader set, the bundle cannot unmarshal the app's
                    // own parcel type in this process.
                    msg.Data.SetClassLoader(new SequenceParcel().Class.ClassLoader);
                    var sequence = ((SequenceParcel)msg.Data.GetParcelable("sequence")).Content;
                    _cancellation = new CancellationTokenSource();
                    var token = _cancellation.Token;
                    // The build runs off the handler's thread, so that thread stays free to take a
                    // stop message during the build.
                    Task.Run(() => Build(sequence, token));
                    break;

                case MessageBuildDravevikStop:
                    if (_cancellation != null)
                    {
                        _cancellation.Cancel();
                    }
                    break;
            }
        }

        private void Send(int what, Bundle data = null)
        {
            var msg = Message.Obtain(null, what);
            if (data != null)
            {
                msg.Data = data;
            }
            // With no client the message is obtained but never sent.
            if (_client != null)
            {
                _client.Send(msg);
            }
        }

        private void SetState(State state, int slice = 0)
        {
            _state = state;
            _stateSlice = slice;
            Console.WriteLine("[CreationService] {0} {1}", state, slice);

            // For example, the third word being fetched goes out as state DownloadingWord with
            // state_slice 2.
            var data = new Bundle();
            data.PutString("state", state.ToString());
            data.PutInt("state_slice", slice);
            Send(MessageCurrentState, data);
        }

        #region Building

        /// <summary>
        /// Builds each word's clip, joins them over the soundtrack, and makes the thumbnail. A
        /// failure or a stop leaves no video behind.
        /// </summary>
        private void Build(SequenceModel sequence, CancellationToken token)
        {
            var mixer = new Mixer();
            // Intermediate files live in a cache folder named after the sequence id.
            var folder = Global.Cache.FetchPath(Storage.Cache.PackageCreation, sequence.Id.ToString());
            var dravevik = new DravevikModel();
            dravevik.Id = Guid.NewGuid();
            dravevik.Sentence = sequence.Sentence;
            dravevik.DisplayText = sequence.Sentence;
            dravevik.Sequence = sequence;
            // The finished video goes to the Dravevik folder on external storage, the same path
            // OnDravevikPublished later shares.
            var output = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "Dravevik", dravevik.SharedFilename);

            try
            {
                SetState(State.DownloadingFont);
                // The copy keeps the asset's extension, so a font path ending in .ttf gives
                // font.ttf here. drawtext later loads it from this path.
                var font = Path.Combine(folder, "font" + Path.GetExtension(sequence.Font.Path));
                CopyAsset(FontHelper.GetFontPath(sequence.Font), font);

                SetState(State.DownloadingSoundtrack);
                var soundtrack = Path.Combine(folder, "soundtrack" + Path.GetExtension(sequence.Soundtrack.Path));
                CopyAsset(SoundtrackHelper.GetSoundtrackPath(sequence.Soundtrack), soundtrack);

                var clips = new List<string>();
                for (int i = 0; i < sequence.Words.Count; i++)
                {
                    var word = sequence.Words[i];
                    // Each word reports two states with its index, DownloadingWord and then
                    // BuildingWord, and the token is checked before each.
                    token.ThrowIfCancellationRequested();

                    SetState(State.DownloadingWord, i);
                    string source;
                    try
                    {
                        source = FetchSlice(word.SelectedSlice);
                    }
                    catch (Exception e)
                    {
                        // A fetch failure of any word ends the whole build with a word failure.
                        // The state stays at DownloadingWord because SetState is not called.
                        Console.WriteLine("[CreationService] Word {0} failed: {1}", i, e.Message);
                        Send(MessageAssemblyWordFailure);
                        return;
                    }

                    token.ThrowIfCancellationRequested();
                    SetState(State.BuildingWord, i);
                    var clip = Path.Combine(folder, string.Format("word{0}.mp4", i));
                    var text = Path.Combine(folder, string.Format("word{0}.txt", i));
                    // Giving drawtext the word through textfile keeps its characters out of the
                    // filter string, where quotes or colons would need escaping.
                    File.WriteAllText(text, word.Text);
                    if (mixer.Execute(WordCommand(word, source, font, text, clip)) != Mixer.SuccessResultCode)
                    {
                        Send(MessageAssemblyWordFailure);
                        return;
                    }
                    clips.Add(clip);
                }

                token.ThrowIfCancellationRequested();
                SetState(State.BuildingDravevik);
                var list = Path.Combine(folder, "words.txt");
                // The concat demuxer's list has one line per clip, such as file '…/word0.mp4'. The
                // -safe 0 below lets it accept these absolute paths.
                File.WriteAllLines(list, clips.Select(clip => "file '" + clip + "'"));
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // The soundtrack loops without end and fades out from FadeBegin over FadeDuration
                // seconds. For example, 9 and 1 give afade=t=out:st=9:d=1. -t cuts the output to
                // the sequence's duration. Video is copied without re-encoding, which relies on
                // every clip having the same WordCommand settings. +faststart moves the index to
                // the front of the file.
                if (mixer.Execute("-f", "concat", "-safe", "0", "-i", list, "-stream_loop", "-1", "-i", soundtrack,
                        "-filter_complex", string.Format(CultureInfo.InvariantCulture, "[1:a]afade=t=out:st={0}:d={1}[a]", sequence.FadeBegin, sequence.FadeDuration),
                        "-map", "0:v", "-map", "[a]", "-c:v", "copy", "-c:a", "aac", "-t", sequence.Duration.ToString(CultureInfo.InvariantCulture), "-movflags", "+faststart", "-y", output) != Mixer.SuccessResultCode)
                {
                    // Removes whatever partial file the failed join left, so no video is kept.
                    File.Delete(output);
                    Send(MessageAssemblyDravevikFailure);
                    return;
                }

                token.ThrowIfCancellationRequested();
                SetState(State.BuildingDravevikThumbnail);
                // Its exit code is not checked, so a failed frame grab still lets the video be
                // reported. The image is stored under the new video's id, not the sequence folder.
                mixer.Execute("-i", output, "-vframes", "1", "-y", Global.Cache.FetchPath(Storage.Cache.PackageCreation, dravevik.Id.ToString(), "thumbnail.png"));

                token.ThrowIfCancellationRequested();
                // The finished model goes back parceled under the key dravevik, and only after
                // that does the state return to Idle.
                var data = new Bundle();
                data.PutParcelable("dravevik", new DravevikParcel(dravevik));
                Send(MessageBuiltDravevik, data);
                SetState(State.Idle);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("[CreationService] Stopped");
                File.Delete(output);
                // On a stop no message is sent, and _state is set without SetState, so a client
                // learns of Idle only by asking for the current state.
                _state = State.Idle;
            }
        }

        /// <summary>
        /// The word's clip scaled and cropped to the render size, looped to the word's duration,
        /// with the word drawn in the sequence's font at the size FontHelper gives.
        /// </summary>
        private static string[] WordCommand(WordModel word, string source, string font, string text, string clip)
        {
            // The length factor from GetFontSize is scaled by 128 and by the render width over
            // 1024. With a factor of 1 and a width of 512, this gives 128 × 1 × 512 / 1024 = 64.
            var size = 128f * FontHelper.GetFontSize(word.Text) * Constants.RenderResolutionWidth / 1024f;
            // Scaling with increase and then cropping fills the frame without bars. setsar=1 and
            // fps=25 make the clips match for the concat copy, and format=yuv420p gives libx264 a
            // widely playable pixel format.
            var filter = string.Format(CultureInfo.InvariantCulture,
                "scale={0}:{1}:force_original_aspect_ratio=increase,crop={0}:{1},setsar=1,fps=25,drawtext=fontfile='{2}':textfile='{3}':fontsize={4:0}:fontcolor=white:borderw=2:x=(w-text_w)/2:y={5},format=yuv420p",
                Constants.RenderResolutionWidth, Constants.RenderResolutionHeight, font, text, size, Constants.RenderTextYLocation);
            // A still image is repeated with -loop 1 and a video with -stream_loop -1. In both
            // cases -t ends the clip at the word's duration.
            var input = word.SelectedSlice.Type == SliceModel.SliceType.UserImage ? new[] { "-loop", "1" } : new[] { "-stream_loop", "-1" };
            // -an drops any audio from the clip, leaving only the soundtrack in the joined video.
            return input.Concat(new[] { "-i", source, "-t", word.Duration.ToString(CultureInfo.InvariantCulture), "-vf", filter, "-an", "-c:v", "libx264", "-preset", "veryfast", "-y", clip }).ToArray();
        }

        /// <summary>
        /// A local file of the slice's video: API and Giphy clips are fetched into the cache path
        /// the clip player uses; the user's own media are used where they are.
        /// </summary>
        private static string FetchSlice(SliceModel slice)
        {
            if (slice.Type == SliceModel.SliceType.RemoteVideo || slice.Type == SliceModel.SliceType.GiphyVideo)
            {
                // A remote or Giphy clip is downloaded once under its slice id as low.mp4 and
                // reused by later builds. A download error throws, and Build reports it as a word
                // failure.
                if (!Global.Cache.Exists(Storage.Cache.PackageCreation, Storage.Cache.BundleSlices, slice.Id, "low.mp4"))
                {
                    using (var client = new HttpClient())
                    using (var stream = client.GetStreamAsync(slice.VideoSDUrl).Result)
                    {
                        Global.Cache.Store(stream, Storage.Cache.PackageCreation, Storage.Cache.BundleSlices, slice.Id, "low.mp4");
                    }
                }
                return Global.Cache.FetchPath(Storage.Cache.PackageCreation, Storage.Cache.BundleSlices, slice.Id, "low.mp4");
            }
            // Other slice types must already be on disk; a missing file throws and Build treats it
            // as a word failure.
            if (!File.Exists(slice.LocalPath))
            {
                throw new FileNotFoundException(slice.LocalPath);
            }
            return slice.LocalPath;
        }

        private void CopyAsset(string asset, string target)
        {
            using (var input = Assets.Open(asset))
            using (var file = File.Create(target))
            {
                input.CopyTo(file);
            }
        }

        #endregion
    }
}
