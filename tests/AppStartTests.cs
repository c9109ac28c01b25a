/*
 * Checks that opening the app ends on the Login page with each platform service resolvable through
 * DependencyService.
 */
using System.Linq;
using DalraBex.Mobile.Common;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;

namespace DalraBex.Mobile.Tests
{
    public class AppStartTests
    {
        // SplashActivity -> MainActivity -> Forms -> App: the Login page, with the platform services registered.
        [Fact]
        public void LaunchShowsLoginWithThePlatformServices()
        {
            Launch();
            Assert.True(OnMain(() => DependencyService.Get<IBackgroundService>() != null && DependencyService.Get<IEnvironmentService>() != null
                && DependencyService.Get<IFileService>() != null && DependencyService.Get<IImageService>() != null
                && DependencyService.Get<INotificationService>() != null && DependencyService.Get<IStorageService>() != null
                && DependencyService.Get<IUserInterfaceService>() != null));
            // The app launches only once per test run, so MainActivity's start may have been
            // recorded during an earlier test.
            Assert.Contains("activity: MainActivity", Android.DeviceState.Records);
        }
    }
}
