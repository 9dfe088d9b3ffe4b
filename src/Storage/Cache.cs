/*
 * A file cache rooted at one directory, with names given as path segments below that root. Setup
 * must be called exactly once first: StoragePath throws until it has been called, and a second
 * call throws too. Fetch returns a read stream or null, and Store replaces a file from a stream.
 * FetchPath creates the folders for a path and returns the full path, and the Flush overloads
 * delete the whole tree or one entry.
 */
using Android.App;
using Android.Database;
using Android.Graphics;
using Android.Provider;
using System;
using System.IO;
using System.Linq;
using Dravevik.Utils;

namespace Dravevik.Storage
{
    public class Cache
    {
        public const string PackageGlobal = "global";
        public const string PackageCreation = "creation";
        public const string PackageDravevik = "dravevik";

        public const string BundleSlices = "slices";
        public const string BundleThumbnails = "thumbnails";
        public const string BundleRawThumbnails = "raw";

        /// <summary>
        /// Null until Setup has run. Every method that reads StoragePath depends on it.
        /// </summary>
        string _storagePath;

        public Cache()
        {
        }

        public string StoragePath
        {
            get
            {
                if (_storagePath == null)
                    throw new InvalidOperationException("Cache is not ready for use by environment.");
                return _storagePath;
            }
        }

        public long CurrentSize
        {
            get
            {
                // Sums the sizes of all files in every subfolder under the root given by
                // Global.Cache.FetchPath(). With no segments, that is the root directory itself,
                // which FetchPath creates if it is missing.
                return Directory.EnumerateFiles(Global.Cache.FetchPath(), "*.*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
            }
        }

        public void Setup(string path)
        {
            if (_storagePath != null)
                throw new InvalidOperationException("Cache has already been setup for use by environment.");
            _storagePath = path;
            if (!Directory.Exists(_storagePath))
                Directory.CreateDirectory(_storagePath);
        }

        public bool Exists(params string[] name)
        {
            // Path.Combine drops earlier parts when a later segment is rooted, so a segment
            // starting with a separator points outside the root.
            return File.Exists(Path.Combine(StoragePath, Path.Combine(name)));
        }

        public Stream Fetch(params string[] name)
        {
            var target = Path.Combine(StoragePath, Path.Combine(name));
            Stream stream = null;
            // Returns null for a missing file. The caller must dispose the stream, and
            // FileShare.Read lets other readers open the file meanwhile.
            if (Exists(name))
                stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read);
            return stream;
        }

        public string FetchPath(params string[] name)
        {
            var fullPath = Path.Combine(StoragePath, Path.Combine(name));
            var folderPath = fullPath;

            // A path whose last segment has an extension is treated as a file, and only its parent
            // folders are created. ("slices", "a.mp4") creates root/slices, while ("slices", "a")
            // creates root/slices/a as a folder.
            if (Path.HasExtension(fullPath))
            {
                folderPath = Path.GetDirectoryName(fullPath);
            }

            if (folderPath != null)
            {
                Directory.CreateDirectory(folderPath);
            }

            return fullPath;
        }

        public void Store(Stream stream, params string[] name)
        {
            var path = Path.Combine(StoragePath, Path.Combine(name));
            Console.WriteLine("[cache] Attempting to cache: {0}", path);
            if (File.Exists(path))
            {
                Console.WriteLine("[cache] File already exists, deleting: {0}", path);
                File.Delete(path);
            }

            // Creating the folders first lets FileStream succeed for nested names that have no
            // folder yet.
            var dir = Path.GetDirectoryName(path);
            if (dir != null)
            {
                Directory.CreateDirectory(dir);
            }

            Console.WriteLine("[cache] Copying stream to disk: {0}", path);

            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                // Copies from the stream's current position to its end. The caller still owns and
                // disposes the source stream.
                stream.CopyTo(fileStream);
            }
        }

        public void Flush()
        {
            // Deletes the whole root, contents included, and recreates it empty. It throws if
            // Setup has not run.
            Directory.Delete(StoragePath, true);
            Directory.CreateDirectory(_storagePath);
        }

        public void Flush(params string[] name)
        {
            var path = Path.Combine(StoragePath, Path.Combine(name));
            // Does nothing when neither a file nor a folder exists at the path. The attributes
            // decide which kind of delete is used.
            if (File.Exists(path) || Directory.Exists(path))
            {
                if ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    Directory.Delete(path, true);
                }
                else
                {
                    File.Delete(path);
                }
            }
        }
    }
}
