/*
 * Base for the customise toolbar fragments, holding the sequence being edited and a listener the
 * host sets through SetToolbarFragmentListener.
 */
using Android.Support.V4.App;
using Dravevik.Views;
using Dravevik.Models.Creation;

namespace Dravevik.Fragments.Creation.Customise
{
    public class BaseToolbarFragment : Fragment
    {
        /// <summary>
        /// Null until SetToolbarFragmentListener is called, so subclasses check it before use.
        /// </summary>
        protected IEditorDrawerListener _listener;

        public BaseToolbarFragment()
        {

        }

        public SequenceModel Sequence { get; set; }

        public void SetToolbarFragmentListener(IEditorDrawerListener listener)
        {
            _listener = listener;
        }

        public virtual void OnViewAppeared()
        {
        }

        public virtual void OnViewDisappeared()
        {
        }

        public virtual bool OnBackPressed()
        {
            return false;
        }
    }
}
