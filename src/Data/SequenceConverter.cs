/*
 * Turns a sequence response from the API into the SequenceModel held by the base converter, one
 * WordModel per entry of the "sequence" array. Optional "meta" timing is read first. Each word
 * then gets its text, duration, type, result id and slices, with one slice picked at random as the
 * selected one, and spacer words are dropped. Totals are recomputed from the kept words at the
 * end. Reading is the only direction supported; WriteToJSON throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json.Linq;

using Dravevik.Net;
using Dravevik.Models.Creation;


namespace Dravevik.Data
{
    /// <summary>
    /// Sequence Converter for serialising and deserialising sequence to DRAVEVIK API format.
    /// </summary>
    public class SequenceConverter : BaseConverter<SequenceModel>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SequenceConverter() : base()
        {
        }

        /// <summary>
        /// Construct using provided model.
        /// </summary>
        /// <param name="sequence">Sequence.</param>
        public SequenceConverter(SequenceModel sequence) : base(sequence)
        {
        }

        /// <summary>
        /// Reads from json.
        /// </summary>
        /// <param name="json">Json.</param>
        public override void ReadFromJSON(JToken json)
        {
            // A missing "sequence" key leaves null here and the loop's Count then throws; a value
            // that is not an array fails the cast.
            JArray json_sequence = (JArray)json["sequence"];

            // Duration and FadeBegin read here are overwritten at the end, so only
            // fadeout_duration survives into the final model.
            if ((json["meta"] != null) && (json["meta"].HasValues))
            {
                JObject json_meta = (JObject)json["meta"];
                _content.Duration = float.Parse(json_meta["total_duration"].ToString(), NumberStyles.Float);
                _content.FadeBegin = float.Parse(json_meta["fadeout_start"].ToString(), NumberStyles.Float);
                _content.FadeDuration = float.Parse(json_meta["fadeout_duration"].ToString(), NumberStyles.Float);
            }
            // Replaces any words that a model passed to the constructor already had, so reading is
            // not additive.
            _content.Words = new List<WordModel>();
            for (int i = 0; i < json_sequence.Count; i++)
            {
                JObject json_word = (JObject)json_sequence[i];
                WordModel word = new WordModel();
                word.Text = json_word["word"].ToString();
                word.Duration = float.Parse(json_word["duration"].ToString(), NumberStyles.Float);
                word.Type = Utils.EnumHelper.Parse<WordModel.WordType>(json_word["type"].ToString());
                Console.WriteLine("Word: {0} Type: {1}", word.Text, word.Type);

                // Note: We have two types, which should be merged. Currently text is the type for user supplied searches.
                if (word.Type == WordModel.WordType.Text)
                {
                    word.Type = WordModel.WordType.Video;
                }

                if ((json_word["result"] != null) && (json_word["result"].HasValues))
                {
                    JObject json_result = (JObject)json_word["result"];

                    word.Id = json_result["id"].ToString();

                    // Hack for the odd DB title bug which block title characters for display.
                    if (word.Id == "Word::title::-")
                    {
                        // A fresh Guid gives each such word its own id, so two words that both
                        // came back with this id no longer share one.
                        word.Id = string.Format("Word::title::{0}", Guid.NewGuid().ToString());
                    }

                    // Slices.
                    if ((json_result["slices"] != null) && (json_result["slices"].HasValues))
                    {
                        // HasValues guarantees at least one element, so the random index below
                        // always has a slice to pick.
                        JArray slices = (JArray)json_result["slices"];
                        word.Slices = new List<SliceModel>();
                        foreach (JToken info in slices)
                        {
                            JObject slice = (JObject)info;
                            JObject media = (JObject)slice["media"];

                            SliceModel slice_obj = new SliceModel();
                            slice_obj.Id = slice["id"].ToString();
                            slice_obj.ServerEndpoint = media["server_url"].ToString();

                            // Each media variant is optional; an absent one leaves the matching
                            // path untouched.
                            if ((media["low.mp4"] != null) && media["low.mp4"].HasValues)
                            {
                                slice_obj.VideoSDPath = media["low.mp4"]["url"].ToString();
                            }
                            if ((media["high.mp4"] != null) && media["high.mp4"].HasValues)
                            {
                                slice_obj.VideoHDPath = media["high.mp4"]["url"].ToString();
                            }
                            if ((media["thumbnail.jpg"] != null) && media["thumbnail.jpg"].HasValues)
                            {
                                slice_obj.ThumbnailPath = media["thumbnail.jpg"]["url"].ToString();
                            }
                            if ((media["screenshot.jpg"] != null) && media["screenshot.jpg"].HasValues)
                            {
                                slice_obj.ScreenshotPath = media["screenshot.jpg"]["url"].ToString();
                            }
                            word.Slices.Add(slice_obj);
                        }
                        Console.WriteLine("T: {0}", DateTime.Now.Ticks);
                        Console.WriteLine("T2: {0}", ((int) DateTime.Now.Ticks) ^ i);
                        // The seed mixes the low bits of the current ticks with the word's index,
                        // so words parsed within the same tick still get different seeds. Next(0,
                        // Count) returns an index from 0 to Count - 1, e.g. 0, 1 or 2 for three
                        // slices.
                        Random rand = new Random(((int) DateTime.Now.Ticks) ^ i);
                        word.SelectedSlice = word.Slices[rand.Next(0, word.Slices.Count)];
                    }
                }

                // Spacers are parsed but not kept, so their durations do not count toward the
                // total below.
                if (word.Type != WordModel.WordType.Spacer)
                {
                    _content.Words.Add(word);
                }
            }
            // The total is the sum of the kept word durations, e.g. 1.0 + 0.5 (spacer, dropped) +
            // 2.0 gives 3.0, and with a fade duration of 0.5 the fade begins at 2.5. Without meta,
            // FadeDuration keeps its prior value, which is 0 on a new model, so the fade begins at
            // the very end.
            _content.Duration = _content.Words.Select(word => word.Duration).Sum();
            _content.FadeBegin = _content.Duration - _content.FadeDuration;
        }

        public override void WriteToJSON(JToken json)
        {
            throw new NotSupportedException();
        }
    }
}
