using Android.App;
using Android.Support.V7.App;

namespace Dravevik.Activities
{
    /// <summary>
    /// The developer settings.
    /// </summary>
    [Activity(Label = "Settings")]
    public class SettingsActivity : AppCompatActivity
    {
    }
}
