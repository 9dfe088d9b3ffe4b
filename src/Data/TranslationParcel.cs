/*
 * Carries a TranslationModel through an Android Parcel as three strings (language, original text,
 * translated text). The exported CREATOR factory lets the platform rebuild instances when
 * unparceling.
 */
using Android.OS;
using Java.Interop;
using Dravevik.Utils;

namespace Dravevik.Data
{
	public class TranslationParcel : BaseParcel<TranslationModel>
	{
		public TranslationParcel()
		{
		}

		public TranslationParcel(TranslationModel translation)
			: base(translation)
		{
		}

		/// <summary>
		/// Fields are read in exactly the order WriteToParcel writes them; reordering either method
		/// would put each string into the wrong property.
		/// </summary>
		public override void ReadFromParcel(Parcel source)
		{
			_content.Language = source.ReadString();
			_content.OriginalText = source.ReadString();
			_content.TranslatedText = source.ReadString();
		}

		public override void WriteToParcel(Parcel dest, ParcelableWriteFlags flags)
		{
			dest.WriteString(_content.Language);
			dest.WriteString(_content.OriginalText);
			dest.WriteString(_content.TranslatedText);
		}

		[ExportField("CREATOR")]
		public static Creator<TranslationModel, TranslationParcel> InitializeCreator()
		{
			return new Creator<TranslationModel, TranslationParcel>();
		}
	}
}
