/*
 * A single media clip or image that can stand for a word, with its kind, its duration and its
 * media locations. Each location is stored as a path, and the matching Url property joins that
 * path to a shared server endpoint.
 */
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.App;
using Android.Provider;
using System;
using Dravevik.Utils;

namespace Dravevik.Models.Creation
{   
    public class SliceModel
    {
        public enum SliceType
        {
            RemoteVideo,
            Color,
            UserImage,
            UserVideo,
            UserEditedVideo,
            GiphyVideo,
            GiphyImage
        }

        public SliceModel()
        {
            Type = SliceType.RemoteVideo;
            // A new slice is a remote video with duration -1 until a caller sets both.
            Duration = -1f;
        }

        public string Id { get; set; }
        public SliceType Type { get; set; }
        public float Duration { get; set; }

        public string ServerEndpoint { get; set; }
        public string VideoSDPath { get; set; }
        /// <summary>
        /// Each Url property is a plain concatenation with no separator added, so endpoint "a" and
        /// path "/b" give "a/b". In C#, a null part concatenates as empty, so a missing endpoint
        /// yields just the path.
        /// </summary>
        public string VideoSDUrl { get { return ServerEndpoint + VideoSDPath; } }
        public string VideoHDPath { get; set; }
        public string VideoHDUrl { get { return ServerEndpoint + VideoHDPath; } }
        public string ThumbnailPath { get; set; }
        public string ThumbnailUrl { get { return ServerEndpoint + ThumbnailPath; } }
        public string ScreenshotPath { get; set; }
        public string ScreenshotUrl { get { return ServerEndpoint + ScreenshotPath; } }
        public string LocalPath { get; set; }
    }
}
