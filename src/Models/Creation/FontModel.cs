using System;

namespace Dravevik.Models.Creation
{
    /// <summary>
    /// Plain data holder that does not derive from BaseModel. Id is Guid.Empty and Name and Path
    /// are null until set.
    /// </summary>
    public class FontModel
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FontModel()
        { }

        /// <summary>
        /// Id of the font
        /// </summary>
        /// <value>The identifier.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Name of the font eg "Futura Condensed Regular"
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Path to the font
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; set; }
    }
}
