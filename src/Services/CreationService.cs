using Android.App;

namespace Dravevik.Services
{
    /// <summary>
    /// Builds the video of a sequence, in its own process.
    /// </summary>
    [Service(Process = ":creation")]
    public class CreationService : Service
    {
        /// <summary>
        /// The build's steps, sent to clients by name.
        /// </summary>
        public enum State
        {
            Idle,
            DownloadingFont,
            DownloadingSoundtrack,
            DownloadingWord,
            BuildingWord,
            BuildingDravevik,
            BuildingDravevikThumbnail
        }
    }
}
