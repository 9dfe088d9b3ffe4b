using System;
using System.Linq;
using System.Text.RegularExpressions;

using Dravevik.Models.Creation;


namespace Dravevik.Models
{
    /// <summary>
    /// Dravevik model.
    /// </summary>
    public class DravevikModel : BaseModel
    {
        /// <summary>
        /// Regular expression for stripping non alpha-numerics.
        /// </summary>
        private static readonly Regex SharedFilenameRegex = new Regex("[^a-zA-Z0-9 -]");

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DravevikModel()
        {
            // Taken in UTC, and SharedFilename formats it unchanged, so the file name carries UTC
            // time.
            CreatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Gets or sets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the sentence.
        /// </summary>
        /// <value>The sentence.</value>
        public string Sentence { get; set; }

        /// <summary>
        /// Gets or sets the display text.
        /// </summary>
        /// <value>The display text.</value>
        /// <remarks>As a sentence gets re-used, we store the most recent translation.</remarks>
        public string DisplayText { get; set; }

        /// <summary>
        /// Gets or sets the created at.
        /// </summary>
        /// <value>The created at.</value>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Gets or sets the sequence.
        /// </summary>
        /// <value>The sequence.</value>
        public SequenceModel Sequence { get; set; }

        /// <summary>
        /// Gets a name for safely sharing the file, containing minimal punctuation.
        /// </summary>
        public string SharedFilename
        {
            get
            { 
                // Splits on single spaces, strips all but ASCII letters, digits and hyphens, and
                // capitalises each word before joining with no separator. Example: "it's
                // well-known" becomes "ItsWell-known". Throws if Sentence is null.
                string words = string.Join(string.Empty, Sentence.Split(' ').Select(word =>
                	{
                    	string value = SharedFilenameRegex.Replace(word, string.Empty);
                    	string result = string.Empty;
                    	if (value.Length > 0)
                    	{
                    	    result = value.Substring(0, 1).ToUpper() + value.ToLower().Substring(1);
                    	}
                    	return result;
                	}
                ));
                // A sentence with nothing left after stripping falls back to "Unknown".
                if (string.IsNullOrEmpty(words))
                {
                	words = "Unknown";
                }
                // The prefix is 12 characters (ddMM-HHmmss-) and words are capped at 32, so names
                // are at most 12 + 32 + 4 = 48 characters.
                return CreatedAt.ToString("ddMM-HHmmss-") + words.Substring(0, Math.Min(words.Length, 32)) + ".mp4";
            }
        }
    }
}
