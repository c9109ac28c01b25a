using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Android;
using Android.OS;
using DalraBex.Mobile.Common;
using Microsoft.AppCenter.Analytics;
using VelleVex.Droid;
using WindowsAzure.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;

namespace DalraBex.Mobile.Tests
{
    public class AccountTests
    {
        [Fact]
        public void SignInShowsTheDriversOrders()
        {
            SignIn("driver1");
            // The list the screen shows: a refresh may put a new one in its place.
            IEnumerable<Order> List() => App.DisplayStops ? App.MainViewModel.UserStops : App.MainViewModel.UserOrders;
            // Waiting for ACME-1001 first proves the sync has filled the list; checked on an empty
            // list, the All below would pass trivially.
            WaitFor(() => List().Any(o => o.TrackingNumber == "ACME-1001"));
            Assert.True(OnMain(() => List().All(o => o.TrackingNumber != "ACME-1004")));
        }

        [Fact]
        public void WrongPasswordStaysOnLoginWithItsError()
        {
            var login = TypeSignIn("ACME", "driver1", "wrong");
            // The tap only starts the sign-in, so WaitFor keeps pumping the main looper until the
            // view model has set ErrMessage.
            WaitFor(() => !string.IsNullOrEmpty(((LoginViewModel)login.BindingContext).ErrMessage));
            Assert.True(OnMain(() => !App.IsLoggedIn && CurrentPage is Login));
        }

        // A blank field (no request is made), no network, and a user without mobile access: each refused with its message.
        [Fact]
        public void SignInChecksRefuseWithTheirMessages()
        {
            // TypeSignIn signs out first if an earlier attempt got in. StartsWith matches only the
            // message's opening words, and `?.` compared with `== true` treats a still-null
            // message as not yet refused.
            void Refused(string user, string password, string message)
            {
                var login = TypeSignIn("ACME", user, password);
                WaitFor(() => ((LoginViewModel)login.BindingContext).ErrMessage?.StartsWith(message) == true);
                Assert.True(OnMain(() => !App.IsLoggedIn && CurrentPage is Login));
            }
            // The Login analytics count is taken before the blank-password try, so an unchanged
            // count afterwards shows no sign-in request was made.
            int logins = LoginEvents();
            Refused("driver1", "", "Cannot sign in: Please provide");
            Assert.Equal(logins, LoginEvents());
            // DeviceState outlives this test, so NetworkAccess must go back to Internet in the
            // finally block or later tests would run offline.
            DeviceState.NetworkAccess = NetworkAccess.None;
            try { Refused("driver1", "secret", "Unable to establish connection. A network connection is required"); }
            finally { DeviceState.NetworkAccess = NetworkAccess.Internet; }
            // Dispatch posts only the ID and the changed field, and the finally block gives
            // driver2 mobile access again for later tests.
            Dispatch("Users", new { ID = Driver2, AllowMobileAccess = false });
            try { Refused("driver2", "secret", "You do not have permission"); }
            finally { Dispatch("Users", new { ID = Driver2, AllowMobileAccess = true }); }
        }

        // Flyout Sign Out with an unsent change: the sync prompt first (Cancel stays signed in), then Send signs out.
        [Fact]
        public void SignOutAsksToSendChangesThenRevokesTheUser()
        {
            SignIn();
            // AddOrder copies ACME-1001 onto the server, assigned to driver1. Sync then brings it
            // into the local database so it can be edited there.
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            var order = App.Database.GetOrderAsync(id).Result;
            // Setting Viewed and ClientChanged on the local row, without sending it, creates the
            // unsent change that makes Sign Out prompt.
            order.Viewed = true;
            order.ClientChanged = true;
            App.Database.InsertOrReplaceAsync(order).Wait();

            // Records from before this index belong to earlier steps or tests, so the search skips
            // them. The answer taken from Answers is recorded after "->".
            int from = DeviceState.Records.Count;
            DeviceState.Answers.Enqueue("Cancel");
            TapSignOut();
            WaitFor(() => DeviceState.Records.Skip(from).Any(r => r.Contains("not yet sent to the server") && r.EndsWith("-> Cancel")));
            WaitFor(() => CurrentPage?.Parent is ShellContent && !(CurrentPage is Login));
            Assert.True(OnMain(() => App.IsLoggedIn) && !DeviceState.SecureStorage.IsEmpty);

            DeviceState.Answers.Enqueue("Send");
            TapSignOut();
            WaitFor(() => CurrentPage is Login && !App.IsLoggedIn);
            // Send uploads the change before signing out, so the server's row now has Viewed true.
            // The same sign-out emptied SecureStorage and the hub registrations and stopped both
            // services.
            Assert.True((bool)ServerOrder(id)["Viewed"]);
            Assert.True(DeviceState.SecureStorage.IsEmpty);
            Assert.Empty(NotificationHub.Registrations);
            Assert.False(App.IsSyncServiceRunning || App.IsLocationServiceRunning);
        }

        // The company removes the account: the server answers 401 and the next sync signs the app out.
        [Fact]
        public void UnknownUserIsSignedOutAtTheNextSync()
        {
            // The new user is cloned from driver2's server row with a fresh ID and username, so
            // deleting it later leaves the seeded drivers untouched.
            var user = (Newtonsoft.Json.Linq.JObject)ServerState()["Users"].First(u => (string)u["ID"] == Driver2).DeepClone();
            user["ID"] = Guid.NewGuid();
            user["Username"] = "leaver";
            Dispatch("Users", user);
            SignIn("leaver");
            using (var client = new HttpClient())
                client.DeleteAsync(ServerUrl + "state/Users/" + user["ID"]).Result.EnsureSuccessStatusCode();
            // OnMain runs the sync on the main thread and blocks until its task completes.
            OnMain(() => App.SynchronizeAsync());
            WaitFor(() => CurrentPage is Login && !App.IsLoggedIn);
            Assert.True(DeviceState.SecureStorage.IsEmpty);
        }

        // The dispatcher withdraws mobile access: the next sync tells the driver and signs out.
        [Fact]
        public void WithdrawnMobileAccessSignsOut()
        {
            SignIn("driver2");
            Dispatch("Users", new { ID = Driver2, AllowMobileAccess = false });
            try
            {
                OnMain(() => App.SynchronizeAsync());
                WaitFor(() => CurrentPage is Login && !App.IsLoggedIn);
                // Alert records read "alert: title | message", so this matches the title and the
                // start of the message.
                Assert.Contains(DeviceState.Records, r => r.StartsWith("alert: DalraBex Mobile | You no longer have permission"));
                Assert.True(DeviceState.SecureStorage.IsEmpty);
            }
            finally { Dispatch("Users", new { ID = Driver2, AllowMobileAccess = true }); }
        }

        // Back on the orders screen, Exit, then the app's icon: the stored credentials open the orders screen, no sign-in.
        [Fact]
        public void ReopenedAppResumesOnTheOrdersScreen()
        {
            SignIn();
            var user = OnMain(() => App.User);
            int logins = LoginEvents();
            // "Exit" answers the prompt that Back raises on the orders screen, and the wait below
            // holds until the activity is finishing.
            DeviceState.Answers.Enqueue("Exit");
            DeviceState.PressBack();
            WaitFor(() => MainActivity.Instance.IsFinishing);
            DeviceState.OpenApp();
            // App.User != user shows a new User object came from storage rather than the one kept
            // in memory. The unchanged Login count below shows no sign-in request was sent.
            WaitFor(() => App.IsLoggedIn && App.User != user && CurrentPage?.Parent is ShellContent && !(CurrentPage is Login));
            Assert.Equal(Driver1, App.User.ID.ToString());
            Assert.Equal(logins, LoginEvents());
        }

        // The activity saves the user and session in its bundle; Restore, which OnCreate runs on that bundle, brings them back.
        // (The device stand-in gives OnCreate no saved bundle, so the two are called directly.)
        [Fact]
        public void SavedBundleRestoresUserAndSession()
        {
            SignIn();
            var (user, session) = OnMain(() => (App.User, App.Session));
            // A fresh session ID lets the wait below tell the restored session from the one the
            // app already had.
            var saved = new Session { ID = Guid.NewGuid(), UserID = user.ID, LogInTime = DateTime.UtcNow };
            var bundle = new Bundle();
            // Saving, clearing and restoring all run in one main-thread call, so no other looper
            // work can run between them.
            OnMain(() =>
            {
                App.Session = saved;
                Call("OnSaveInstanceState", bundle);
                SetUser(null);
                App.Session = null;
                Call("Restore", bundle);
                return true;
            });
            try
            {
                WaitFor(() => App.User?.ID == user.ID && App.Session?.ID == saved.ID);
            }
            finally { OnMain(() => { SetUser(user); App.Session = session; return true; }); }
        }

        /// <summary>
        /// Finds the flyout footer's button labelled "Sign Out" and fires its first
        /// TapGestureRecognizer, after Tap has waited out EventDelay.
        /// </summary>
        static void TapSignOut() => Tap(() =>
        {
            var button = OrderDetailTests.Tree((Element)Shell.Current.FlyoutFooter).OfType<ScalableActionButton>().First(b => b.Text == "Sign Out");
            button.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(button);
        });

        static int LoginEvents()
        {
            // Counts the Login events while holding a lock on the Analytics.Events collection
            // itself.
            lock (Analytics.Events) return Analytics.Events.Count(e => e.Key == "Login");
        }

        /// <summary>
        /// Invokes a non-public MainActivity instance method, found by name alone, on the running
        /// activity with the bundle as its only argument.
        /// </summary>
        static void Call(string method, Bundle bundle)
            => typeof(MainActivity).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(MainActivity.Instance, new object[] { bundle });

        /// <summary>
        /// Sets the static App.User through reflection, with a null target because the property is
        /// static.
        /// </summary>
        static void SetUser(User user) => typeof(App).GetProperty(nameof(App.User)).SetValue(null, user);
    }
}
