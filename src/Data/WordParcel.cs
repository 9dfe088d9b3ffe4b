/*
 * Flattens a WordModel into an Android Parcel and rebuilds it from one. The id, text, translation,
 * duration, type, selected slice and slice list go in a fixed order. The translation and the
 * slices are nested as their own parcel types, and the enum type travels as its name string.
 */
using System.Linq;
using Android.OS;
using Java.Interop;
using Dravevik.Models.Creation;
using Dravevik.Utils;

namespace Dravevik.Data
{
    public class WordParcel : BaseParcel<WordModel>
    {
        public WordParcel()
        {
        }

        public WordParcel(WordModel word) : base(word)
        {
        }

        /// <summary>
        /// Reads fields in exactly the order WriteToParcel writes them. Parcel values carry no
        /// names, so reordering either method alone misaligns every later read.
        /// </summary>
        public override void ReadFromParcel(Parcel source)
        {
            _content.Id = source.ReadString();
            _content.Text = source.ReadString();
            _content.Translation = (source.ReadParcelable(new TranslationParcel().Class.ClassLoader) as TranslationParcel).Content;
            _content.Duration = source.ReadFloat();
            _content.Type = EnumHelper.Parse<WordModel.WordType>(source.ReadString());
            _content.SelectedSlice = (source.ReadParcelable(new SliceParcel().Class.ClassLoader) as SliceParcel).Content;
            _content.Slices = source.ReadParcelableArray(new SliceParcel().Class.ClassLoader)
                                          .Select(parcel => (parcel as SliceParcel).Content)
                                          .ToList();
        }

        public override void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
        {
            dest.WriteString(_content.Id);
            dest.WriteString(_content.Text);
            dest.WriteParcelable(new TranslationParcel(_content.Translation), flags);
            dest.WriteFloat(_content.Duration);
            dest.WriteString(_content.Type.ToString());
            dest.WriteParcelable(new SliceParcel(_content.SelectedSlice), flags);
            dest.WriteParcelableArray(_content.Slices
                                     .Select(slice => new SliceParcel(slice))
                                     .ToArray(), flags);
        }

        /// <summary>
        /// Android looks up a static CREATOR on each Parcelable, and ExportField publishes this
        /// method's result under that name so the platform can unmarshal WordParcel.
        /// </summary>
        [ExportField("CREATOR")]
        public static Creator<WordModel, WordParcel> InitializeCreator()
        {
            return new Creator<WordModel, WordParcel>();
        }
    }
}
