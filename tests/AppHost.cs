using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Android;
using Android.OS;
using DalraBex.Mobile.Common;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalraBex.Mobile.Tests
{
    /// <summary>
    /// Runs the app as a user would: a new device with the server replacement's address in its settings, the app
    /// opened from its launcher icon, and the main looper pumped while the test waits.
    /// </summary>
    public static class AppHost
    {
        static readonly Lazy<(Process process, string url)> _server = new Lazy<(Process, string)>(StartServer);

        public static string ServerUrl => _server.Value.url;

        static (Process, string) StartServer()
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "server", "Server.dll");
            var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port 0")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(dll)
            });
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(true); } catch { } };
            return (process, process.StandardOutput.ReadLine().Substring("listening ".Length));
        }

        static readonly Lazy<bool> _launched = new Lazy<bool>(() =>
        {
            DeviceState.Reset();
            DeviceState.SetAppProperty("DirectoryUrl", ServerUrl + "directory/");
            GC.KeepAlive(typeof(VelleVex.Droid.SplashActivity)); // loads the head, whose launcher activity OpenApp looks for
            DeviceState.OpenApp();
            WaitFor(() => CurrentPage is Login);
            return true;
        });

        /// <summary>The app on a new device (empty storage) pointed at the server, started once from its icon.</summary>
        public static void Launch() => _ = _launched.Value;

        /// <summary>Types the sign-in on the Login page and taps Sign In; returns the Login page.</summary>
        public static Login TypeSignIn(string company, string user, string password)
        {
            Launch();
            if (OnMain(() => App.IsLoggedIn))
                SignOut();
            var login = OnMain(() => (Login)CurrentPage);
            Tap(() =>
            {
                login.FindByName<Entry>("Company").Text = company;
                login.FindByName<Entry>("Username").Text = user;
                login.FindByName<Entry>("Password").Text = password;
                login.FindByName<DevExpress.XamarinForms.Editors.SimpleButton>("LoginButton").SendClicked();
            });
            return login;
        }

        /// <summary>Signs in as the seeded driver and waits for the orders screen and the first sync.</summary>
        public static void SignIn(string user = "driver1")
        {
            Launch();
            if (OnMain(() => App.IsLoggedIn && App.Username == user && App.InitialSyncCompleted))
                return;
            TypeSignIn("ACME", user, "secret");
            WaitFor(() => App.IsLoggedIn && App.InitialSyncCompleted && !App.IsSynchronizing && CurrentPage?.Parent is ShellContent && !(CurrentPage is Login));
        }

        public static void SignOut()
        {
            DeviceState.Answers.Enqueue("Send");
            OnMain(() => Login.LogOut(true, CurrentPage));
            WaitFor(() => !App.IsLoggedIn && CurrentPage is Login);
            while (DeviceState.Answers.TryDequeue(out _)) { }
        }

        public static Page CurrentPage => Shell.Current?.CurrentPage;

        public static void WaitFor(Func<bool> condition, int seconds = 20)
            => Assert.True(Looper.MainLooper.RunUntil(() => OnMain(condition), TimeSpan.FromSeconds(seconds)), "timed out");

        /// <summary>A user's tap: handlers ignore taps closer together than EventDelay allows.</summary>
        public static void Tap(Action action)
        {
            System.Threading.Thread.Sleep((int)EventDelay.InvokeDelay + 50);
            OnMain(() => { action(); return true; });
        }

        public static T OnMain<T>(Func<T> function) => Looper.MainLooper.Invoke(function).GetAwaiter().GetResult();

        public static void OnMain(Func<Task> function) => Looper.MainLooper.Invoke(function).GetAwaiter().GetResult();

        public const string Driver1 = "d0000000-0000-0000-0000-000000000001", Driver2 = "d0000000-0000-0000-0000-000000000002";

        /// <summary>The dispatcher adds an order (a copy of seeded ACME-1001 with the fields given) on the server.</summary>
        public static JObject AddOrder(object fields)
        {
            var order = (JObject)ServerState()["Orders"].First(o => (string)o["TrackingNumber"] == "ACME-1001").DeepClone();
            order["ID"] = Guid.NewGuid();
            order["TrackingNumber"] = "T-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
            order.Merge(JObject.FromObject(fields));
            order.Remove("SyncVersion");
            return Dispatch("Orders", order);
        }

        /// <summary>The dispatcher changes a row (its "ID" and the fields given) on the server.</summary>
        public static JObject Dispatch(string table, object row)
        {
            using var client = new HttpClient();
            var answer = client.PostAsync(ServerUrl + "state/" + table, new StringContent(JObject.FromObject(row).ToString())).Result;
            return JObject.Parse(answer.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        }

        /// <summary>The company API answers every call with this status (0: as usual again).</summary>
        public static void Outage(int status)
        {
            using var client = new HttpClient();
            client.PostAsync(ServerUrl + "state/outage/" + status, null).Result.EnsureSuccessStatusCode();
        }

        public static JToken ServerOrder(object id) => ServerState()["Orders"].First(o => (string)o["ID"] == id.ToString());

        /// <summary>The app's own sync, as the flyout's Synchronize runs it (again while another one is running).</summary>
        public static void Sync() => OnMain(async () =>
        {
            while (await App.SynchronizeAsync() == null)
                await Task.Delay(100);
        });

        public static JObject ServerState() => ServerStateAsync().Result;

        public static async Task<JObject> ServerStateAsync()
        {
            using var client = new HttpClient();
            return JObject.Parse(await client.GetStringAsync(ServerUrl + "state").ConfigureAwait(false));
        }
    }
}
