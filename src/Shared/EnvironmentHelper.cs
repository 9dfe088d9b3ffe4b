using System;
using Android.App;
using Android.OS;

namespace Dravevik.Shared
{
    /// <summary>
    /// Dialogs, memory figures and the UI thread, for code that has no activity at hand.
    /// </summary>
    public static class EnvironmentHelper
    {
        /// <summary>
        /// Shows an alert on the current activity's UI thread; the handlers get the dialog as
        /// sender. With a decline handler the buttons read Retry and Cancel, else OK.
        /// </summary>
        public static void DisplayDialog(int icon, int message, EventHandler accept, EventHandler decline = null)
        {
            var activity = App.Instance.Activity;
            if (activity == null)
            {
                Console.WriteLine("[EnvironmentHelper] No activity to show dialog {0}", message);
                return;
            }

            activity.RunOnUiThread(() =>
            {
                var builder = new AlertDialog.Builder(activity);
                builder.SetIcon(icon);
                builder.SetMessage(message);
                builder.SetCancelable(false);
                if (decline != null)
                {
                    builder.SetPositiveButton(Resource.String.DialogRetry, (sender, e) => accept(sender, e));
                    builder.SetNegativeButton(Resource.String.DialogCancel, (sender, e) => decline(sender, e));
                }
                else
                {
                    builder.SetPositiveButton(Resource.String.DialogOk, (sender, e) => accept(sender, e));
                }
                builder.Create().Show();
            });
        }

        /// <summary>
        /// Bytes of managed memory in use.
        /// </summary>
        public static long CurrentMemoryUsage()
        {
            return GC.GetTotalMemory(false);
        }

        public static void PrintMemoryUsage()
        {
            Console.WriteLine("[memory] {0:0.0} MB", SizeHelper.ConvertToMB(CurrentMemoryUsage()));
        }

        public static void RunOnUIThread(Action action)
        {
            new Handler(Looper.MainLooper).Post(action);
        }
    }
}
