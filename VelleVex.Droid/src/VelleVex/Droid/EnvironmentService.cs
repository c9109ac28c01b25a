using Android.OS;
using DalraBex.Mobile.Common;
using Xamarin.Essentials;

using BuildVersion = Android.OS.Build.VERSION;

[assembly: Xamarin.Forms.Dependency(typeof(VelleVex.Droid.EnvironmentService))]

namespace VelleVex.Droid
{
    class EnvironmentService : IEnvironmentService
    {
        public bool CheckVersion(int major, int minor)
        {
            return (int)BuildVersion.SdkInt >= major;
        }

        public void Exit()
        {
            var activity = Xamarin.Essentials.Platform.CurrentActivity;
#if __ANDROID__
            if (activity != null)
            {
                activity.FinishAffinity();
            }
#endif
        }
    }
}
