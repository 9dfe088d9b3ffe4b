using System;

using Newtonsoft.Json.Linq;

using Dravevik.Net;
using Dravevik.Models.Creation;


namespace Dravevik.Data
{
    /// <summary>
    /// Base class for converters.
    /// </summary>
    public abstract class BaseConverter<T> : IDisposable where T : new()
    {
        /// <summary>
        /// Model being filled. Either constructor sets it, and Dispose resets it to default(T),
        /// after which Content returns that default.
        /// </summary>
        protected T _content;

        /// <summary>
        /// Reads from json.
        /// </summary>
        /// <param name="json">Json.</param>
        public abstract void ReadFromJSON(JToken json);

        public abstract void WriteToJSON(JToken json);

        /// <summary>
        /// Default constructor.
        /// </summary>
        protected BaseConverter()
        {
            // The new() constraint on T permits this. A converter built this way starts from a
            // fresh model that ReadFromJSON fills in.
            _content = new T();
        }

        /// <summary>
        /// Construct using provided model.
        /// </summary>
        /// <param name="content">Content.</param>
        protected BaseConverter(T content)
        {
            _content = content;
        }

        /// <summary>
        /// Gets the content.
        /// </summary>
        /// <value>The content.</value>
        public T Content
        {
            get { return _content; }
        }

        public void Dispose()
        { 
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the reference is dropped; the model itself is not disposed.
                _content = default(T);
            }            
        }
    }
}
