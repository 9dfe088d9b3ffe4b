/*
 * Holds an original text, its translated text and the language of the translation.
 */
namespace Dravevik
{
    public class TranslationModel
    {
        public string Language { get; set; }

        public string OriginalText { get; set; }

        public string TranslatedText { get; set; }
    }
}
