/*
 * A word from a parsed sentence, with its type, duration and translation. It also holds the
 * candidate media slices, one of which can be marked as selected.
 */
using System;
using System.Collections.Generic;

namespace Dravevik.Models.Creation
{
    /// <summary>
    /// Word model
    /// </summary>
    public class WordModel
    {
        /// <summary>
        /// Word type
        /// </summary>
        public enum WordType
        {
            Video,
            Text,
            Spacer
        }

        /// <summary>
        /// Constructs a new instance
        /// </summary>
        public WordModel()
        {
            // Slices starts as an empty list, so items can be added without a null check.
            // SelectedSlice starts null.
            Slices = new List<SliceModel>();
        }

        public string Id { get; set; }
        public string Text { get; set; }
        public TranslationModel Translation { get; set; }
        public float Duration { get; set; }
        public WordType Type { get; set; }
        public SliceModel SelectedSlice { get; set; }
        public List<SliceModel> Slices { get; set; }
    }
}
