/*
 * Callbacks a host gets when a fragment asks to navigate (recording history by default) or
 * resumes.
 */
using Android.Support.V4.App;

namespace Dravevik.Fragments
{
	public interface IFragmentListener<in T> where T : Fragment
	{
		void OnFragmentNavigation(T fragment, bool history = true);

		void OnFragmentResumed(T fragment);
	}
}
