/*
 * A launcher activity with the splash theme that only forwards to MainActivity and then finishes;
 * NoHistory keeps it off the back stack.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Content;

namespace VelleVex.Droid
{
    [Activity(Label = "DalraBex Mobile", Icon = "@drawable/icon", LaunchMode = LaunchMode.SingleTop, Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, Exported = true)]
    public class SplashActivity : Activity
    {

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Run();

        }

        protected override void OnResume()
        {
            base.OnResume();
            Run();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            Run();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Run();
        }

        /// <summary>
        /// Creation, resume, activity results and new intents all end here, so each route back into
        /// this activity opens MainActivity and closes the splash.
        /// </summary>
        void Run()
        {
            StartActivity(new Intent(Application.Context, typeof(MainActivity)));
            Finish();
        }
    }
}
