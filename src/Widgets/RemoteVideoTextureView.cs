using System;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Util;

namespace Dravevik.Widgets
{
    /// <summary>
    /// A video player that supports loading from remote sources.
    /// </summary>
    public class RemoteVideoTextureView : VideoTextureView
    {
        private string _cachePath;
        private Func<Task> _source;
        public RemoteVideoTextureView(Context context) : base(context) { }
        public RemoteVideoTextureView(Context context, IAttributeSet attrs) : base(context, attrs, 0) { }
        public RemoteVideoTextureView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        /// <summary>
        /// Path here is the local cache location; the playback path of the base class is reached
        /// through SourcePath instead.
        /// </summary>
        public override string Path
        {
            get { return _cachePath; }
            set { _cachePath = value; }
        }

        public Func<Task> Source
        {
            get { return _source; }
            set
            {
                _source = value;
                // Setting Source starts a fetch at once; it awaits the download and then plays on
                // the UI thread, so Path must already hold the cache location before Source is
                // assigned.
                FetchSource();
            }
        }

        /// <summary>
        /// Writes the stream to the cache path.
        /// </summary>
        public async Task SaveFromStreamAsync(Stream stream)
        {
            using (var file = new FileStream(_cachePath, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                await stream.CopyToAsync(file);
            }
        }

        public string SourcePath
        {
            get { return base.Path; }
            set { base.Path = value; }
        }

        private async void FetchSource()
        {
            // The source delegate runs only on a cache miss; it is expected to write the file to
            // the cache path.
            if (Global.Cache.Exists(_cachePath) == false)
            {
                try
                {
                    await _source();
                }
                catch (Exception e)
                {
                    // A failed download leaves the view without a player instead of crashing.
                    Console.WriteLine("Failed to fetch {0}: {1}", _cachePath, e.Message);
                    return;
                }
            }

            // Playback starts from the cache path whether or not a fetch took place.
            base.Path = _cachePath;
            Resume();
        }
    }
}
