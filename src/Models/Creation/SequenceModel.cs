using System;
using System.Collections.Generic;

namespace Dravevik.Models.Creation
{
    /// <summary>
    /// Sequence model.
    /// </summary>
    public class SequenceModel
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SequenceModel()
        {
            // Words starts empty so callers can add without a null check, though the setter still
            // accepts null. SequenceConverter replaces the list when reading and sets Duration to
            // the sum of word durations and FadeBegin to Duration minus FadeDuration. Font and
            // Soundtrack stay null until assigned.
            Words = new List<WordModel>();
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
        /// Gets or sets the duration.
        /// </summary>
        /// <value>The duration.</value>
        public float Duration { get; set; }

        /// <summary>
        /// Gets or sets the fade begin.
        /// </summary>
        /// <value>The fade begin.</value>
        public float FadeBegin { get; set; }

        /// <summary>
        /// Gets or sets the duration of the fade.
        /// </summary>
        /// <value>The duration of the fade.</value>
        public float FadeDuration { get; set; }

        /// <summary>
        /// Gets or sets the font.
        /// </summary>
        public FontModel Font { get; set; }

        /// <summary>
        /// Gets or sets the soundtrack.
        /// </summary>
        /// <value>The soundtrack.</value>
        public SoundtrackModel Soundtrack { get; set; }

        /// <summary>
        /// Gets or sets the words.
        /// </summary>
        /// <value>The words.</value>
        public List<WordModel> Words { get; set; }
    }
}
