// Stand-in for the Messenger app: it takes Messenger's share intent, keeps the shared video in
// its own folder, prints what it got and returns Ok.
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;

namespace Messenger
{
    [Activity(Label = "Messenger")]
    [IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "video/*")]
    public class ShareActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var stream = (Android.Net.Uri)Intent.GetParcelableExtra(Intent.ExtraStream);
            var kept = Path.Combine(FilesDir.AbsolutePath, Path.GetFileName(stream.Path));
            File.Copy(stream.Path, kept, true);
            System.Console.WriteLine("[Messenger] shared {0} type {1} app {2} metadata \"{3}\" kept {4}", stream.Path, Intent.Type,
                Intent.GetStringExtra("com.facebook.orca.extra.APPLICATION_ID"), Intent.GetStringExtra("com.facebook.orca.extra.METADATA"), kept);

            SetResult(Result.Ok);
            Finish();
        }
    }
}
