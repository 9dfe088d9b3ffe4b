/*
 * Holds one lazily created, process-wide instance that owns the API client, cache, tracker and
 * GiphyAPI client, exposed through static properties. These properties return null until
 * OnApplicationCreated has built the services, so it must run before any of them is used. Setup
 * also prepares the cache in the app's cache directory and deletes leftover creation, global and
 * dravevik folders under external storage. OnApplicationDestroyed relies on the tracker from that
 * setup, and Dispose releases only the API reference.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;

using Dravevik.Net;
using Dravevik.Storage;


namespace Dravevik
{
    /// <summary>
    /// Application wide object for storing API reference.
    /// </summary>
    public sealed class Global : IDisposable
    {
        static readonly object __lock = new object();
        /// <summary>
        /// Volatile, so the unlocked null check in Instance sees an object that another thread has
        /// fully constructed and published.
        /// </summary>
        static volatile Global __instance = null;

        API _api;
        Cache _cache;
        Tracker _tracker;
        GiphyAPI _giphyAPI;

        private Global() { }

        #region Static Accessors

        public static API API
        {
            get { return Instance._api; }
        }

        public static Cache Cache
        {
            get { return Instance._cache; }
        }

        public static Tracker Tracker
        {
            get { return Instance._tracker; }
        }

        public static GiphyAPI GiphyAPI
        {
            get { return Instance._giphyAPI; }
        }

        #endregion

        #region Setup

        public void OnApplicationCreated()
        {
            _tracker = new Tracker();
        
            Preferences.Update(Android.App.Application.Context);
            _api = new API();
            _cache = new Cache();
            _giphyAPI = new GiphyAPI();

            // Prepare local cache.
            _cache.Setup(Android.App.Application.Context.CacheDir.AbsolutePath);

            // Clean up any previous, unfinished creations.
            if (Directory.Exists(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "dravevik", "creation")))
            {
                // Passing true deletes the folder together with everything inside it.
                Directory.Delete(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "dravevik", "creation"), true);
            }
            if (Directory.Exists(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "dravevik", "global")))
            {
                Directory.Delete(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "dravevik", "global"), true);
            }
            if (Directory.Exists(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "dravevik", "dravevik")))
            {
                Directory.Delete(Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "dravevik", "dravevik"), true);
            }
        }

        public void OnApplicationDestroyed()
        {
            // Calling this before OnApplicationCreated throws, because _tracker is still null.
            _tracker.Track("App Terminated");
            _tracker.UnregisterPushNotifications();
        }

        #endregion

        #region IDisposable implementation

        public void Dispose()
        { 
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the API reference is cleared; the cache, tracker and GiphyAPI client keep
                // theirs.
                _api = null;
            }
        }

        #endregion

        public static Global Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from each creating one.
                if (__instance == null)
                {
                    lock (__lock)
                    {
                        if (__instance == null)
                        {
                            __instance = new Global();
                        }
                    }
                }
                return __instance;
            }
        }
    }
}
