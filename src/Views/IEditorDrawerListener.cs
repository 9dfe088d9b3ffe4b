/*
 * Callbacks an editor drawer raises when a font or soundtrack is picked, or when the user inserts
 * a slice.
 */
using Dravevik.Models.Creation;

namespace Dravevik.Views
{
	public interface IEditorDrawerListener
	{
		void OnFontSelected(FontModel font);

		void OnSoundtrackSelected(SoundtrackModel soundtrack);

		void OnUserSliceInserted(SliceModel slice);
	}
}
