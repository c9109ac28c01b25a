/*
 * Runs the sign-in page and the app-wide sign-out routine. When the page appears, it fills the
 * Company and Username entries from saved application properties. The login button encrypts the
 * password and passes the three values to LogIn, which calls App.AuthenticateUser on a background
 * task and turns each status or exception type into a message on the form. The static LogOut can
 * be called from any page: it can run a sync prompt, revokes the user and then raises LoggedOut.
 * Both paths record activity logs, and properties stored under the ActivityLog keys make sure each
 * login is followed by only one logout log.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using DalraBex.Mobile.Common.Logging;
using Plugin.StoreReview;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Login : ThemedContentPage
    {
        /// <summary>
        /// Re-entry guard for LogOut. A second call made while one is still running returns at
        /// once, and the finally block clears the flag.
        /// </summary>
        private static bool _isLoggingOut;
        public const string Route = "login";

        /// <summary>
        /// These events are static, so every Login instance hears them. LoggedIn is raised by LogIn
        /// on Granted, and LoggedOut by LogOut once App.IsLoggedIn has become false.
        /// </summary>
        public static event EventHandler LoggedIn;
        public static event EventHandler LoggedOut;

        /// <summary>
        /// A direct cast, which gives null while BindingContext is null. The later ViewModel null
        /// checks depend on that.
        /// </summary>
        protected LoginViewModel ViewModel => (LoginViewModel)BindingContext;

        public Login()
        {
            InitializeComponent();

            BindingContext = new LoginViewModel();

            // Each constructed page adds its own handlers to the static events, so each live page
            // clears its own error message.
            LoggedIn += OnLoggedIn;
            LoggedOut += OnLoggedOut;
        }

        /// <summary>
        /// This is async void, so exceptions are caught here and logged. The entries stay disabled
        /// while they are being filled, and the finally block turns them back on even when filling
        /// fails.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            try
            {
                if (Device.RuntimePlatform == Device.iOS)
                    DependencyService.Get<DalraBex.Mobile.Common.IUserInterfaceService>().ShowStatusBar();

                Company.IsEnabled = false;
                Username.IsEnabled = false;
                Password.IsEnabled = false;

                // The password is cleared each time the page appears, while the company and
                // username are filled again from stored properties.
                Password.Text = string.Empty;

                if (Application.Current.Properties.ContainsKey("CompanyID"))
                    Company.Text = Application.Current.Properties["CompanyID"]?.ToString();

                if (Application.Current.Properties.ContainsKey("Username"))
                    Username.Text = Application.Current.Properties["Username"]?.ToString();

                ViewModel.ShowLoading = false;
                ViewModel.ShowForm = true;
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);
            }
            finally
            {
                if (Device.RuntimePlatform == Device.iOS)
                    await Task.Delay(300);

                Company.IsEnabled = true;
                Username.IsEnabled = true;
                Password.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns true only for AuthorizationStatus.Granted. Blank input, any other status and
        /// every caught exception all end at the final return false. The password arrives already
        /// encrypted, so the blank check looks at the encrypted value; a null password text stays
        /// null and fails it.
        /// </summary>
        async Task<bool> LogIn(string companyId, string username, string encryptedPassword)
        {
            if (!string.IsNullOrWhiteSpace(companyId) && !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(encryptedPassword))
            {
                try
                {
                    Analytics.TrackEvent("Login", new Dictionary<string, string> { { nameof(companyId), companyId }, { nameof(username), username } });

                    // UI state is changed on the main thread because the rest of this method can
                    // run on a pool thread.
                    await MainThread.InvokeOnMainThreadAsync(() => {
                        if (ViewModel != null)
                        {
                            ViewModel.Status = "Authenticating user...";
                            ViewModel.ShowLoading = true;
                            ViewModel.ShowForm = false;
                        }
                    });

                    // A logout activity log still pending from an earlier session is sent before
                    // the new authentication starts.
                    await TrySendLogoutActivityLogAsync();

                    // Authentication runs on a pool thread. DisplayErrorMessage moves its own UI
                    // updates to the main thread, so the cases below can call it directly.
                    return await Task.Run(async () =>
                    {
                        var status = await App.AuthenticateUser(companyId, username, encryptedPassword);

                        switch (status)
                        {
                            case App.AuthorizationStatus.Granted:
                                await MainThread.InvokeOnMainThreadAsync(() => {
                                    if (ViewModel != null)
                                    {
                                        ViewModel.Status = "Loading DalraBex Mobile...";
                                    }
                                });
                                // LoggedIn is raised on the main thread, before the login activity
                                // log is sent.
                                await MainThread.InvokeOnMainThreadAsync(() => LoggedIn?.Invoke(this, new EventArgs()));
                                await TrySendLoginActivityLogAsync();
                                return true;

                            // Each failure status returns false with the form shown again, so the
                            // user can retry.
                            case App.AuthorizationStatus.InvalidCredentials:
                                DisplayErrorMessage("Cannot sign in: Please provide a valid Company ID, username, and password.");
                                return false;

                            case App.AuthorizationStatus.NoPermission:
                                DisplayErrorMessage("You do not have permission to access DalraBex Mobile. Contact your company manager for further assistance.");
                                return false;

                            case App.AuthorizationStatus.NoConnection:
                                DisplayErrorMessage("Unable to establish connection. A network connection is required in order to log-in to DalraBex Mobile.");
                                return false;

                            default:
                                DisplayErrorMessage($"Please check that your user name and password are correct, or contact your manager to ensure you are assigned proper permission.");
                                return false;
                        }
                    });
                }
            #region graduated exception handling
                catch (InvalidOperationException ioex)
                {
                    // WebException derives from InvalidOperationException, so it is separated out
                    // here. Its Status enum is cast to int, and the message shows W- followed by
                    // that number.
                    if (ioex is WebException wex)
                    {
                        DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code W-{(int)wex.Status})");
                    }
                    else
                    {
                        DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code OT-10006)");
                    }
                }
                catch (IOException)
                {
                    // SocketException does not derive from IOException, so socket failures skip
                    // this clause and reach the S- handler below.
                    DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code OT-10002)");
                }
                catch (JsonException)
                {
                    DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code OT-10005)");
                }
                catch (RestException rex)
                {
                    // The response status code is cast to its number and shown after H-.
                    DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code H-{(int)rex.Response.StatusCode})");
                }
                catch (SocketException stex)
                {
                    DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code S-{stex.ErrorCode})");
                }
                catch (AuthenticationException)
                {
                    DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code OT-10003)");
                }
                catch (OperationCanceledException)
                {
                    // TaskCanceledException derives from OperationCanceledException, so cancelled
                    // or timed-out tasks end up here.
                    DisplayErrorMessage($"Unable to connect to DalraBex Mobile. Check your network connection and try again. (Error Code OT-10007)");
                }
                catch (TypeLoadException)
                {
                    DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code OT-10004)");
                }
                catch (NullReferenceException)
                {
                    DisplayErrorMessage($"An error occurred while connecting to DalraBex Mobile. Please wait and try again. (Error Code OT-10008)");
                }
            #endregion
                catch (Exception ex)
                {
                    // Only this general catch sends an ErrorLog. It reads the current entry texts,
                    // not the method arguments. The typed catches above only show a message.
                    await new ErrorLog(ex, $"Failed to log in user -> CompanyID: {Company?.Text}, Username: {Username?.Text}").SendAsync(true);
                    DisplayErrorMessage($"Unable to establish connection. An unknown error has occurred. (Error Code OT-10001)");
                }
            }
            else
            {
                DisplayErrorMessage("Cannot sign in: Please provide a valid Company ID, username, and password.");
            }

            return false;
        }

        /// <summary>
        /// upload allows a sync prompt before sign-out, and unauthorized shows an expiry alert.
        /// Both are skipped while App.IsInBackground is true. page only supplies the loading screen
        /// and the sender of LoggedOut, and it may be null.
        /// </summary>
        public static async Task LogOut(bool upload, Page page = null, bool unauthorized = false)
        {
            if (_isLoggingOut)
                return;

            try
            {
                _isLoggingOut = true;

                Analytics.TrackEvent("Logout", new Dictionary<string, string> { { nameof(upload), upload.ToString() }, { nameof(unauthorized), unauthorized.ToString() } });

                if (App.User != null)
                {
                    // IsLoggedIn is cleared early and set back to true below if the user declines
                    // the sync prompt.
                    App.User.IsLoggedIn = false;
                }

                if (page is ContentPage cp)
                {
                    await cp.ShowLoadingScreenAsync("Signing out...");
                }

                // The logout activity log is sent before the user is revoked, so App.User can
                // still be read when the log is built.
                await TrySendLogoutActivityLogAsync();

                if (!App.IsInBackground)
                {
                    if (unauthorized)
                    {
                        await App.RevokeUserAsync();
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Shell.Current.DisplayAlert("DalraBex Mobile", "Your account could not be authenticated, or your credentials have expired. All pending changes have been saved.\n\nPlease re-enter your login credentials to proceed.", "Sign Out");
                        });
                    }
                    else if (!unauthorized && upload)
                    {
                        // When the sync prompt returns false, LogOut returns before the user is
                        // revoked and the user stays signed in. The finally block hides the
                        // loading screen.
                        if (!await App.SyncManager.TrySynchronizePrompt(false, true))
                        {
                            if (App.User != null)
                                App.User.IsLoggedIn = true;
                            return;
                        }
                    }
                }

                // In the unauthorized branch RevokeUserAsync has already run once above, and it
                // runs again here.
                await App.RevokeUserAsync();

                if (Device.RuntimePlatform == Device.iOS)
                {
                    // On iOS the notification badge is reset to 0 once the user is revoked.
                    DependencyService.Get<DalraBex.Mobile.Common.INotificationService>().SetBadgeNumber(0);
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync(true);
            }
            finally
            {
                _isLoggingOut = false;
                // The rebuild flag is reset on every exit path, including the early return and an
                // exception.
                App.IsRebuilding = false;

                // LoggedOut fires only if the user really ended up logged out. A declined sync or
                // an exception thrown before revocation leaves App.IsLoggedIn set, so the event is
                // not raised.
                if (!App.IsLoggedIn)
                    LoggedOut?.Invoke(page, new EventArgs());

                if (page is ContentPage cp)
                {
                    await cp.HideLoadingScreenAsync();
                }
            }
        }

        /// <summary>
        /// Stores who logged in under the ActivityLog keys and marks the logout as not yet sent.
        /// This lets TrySendLogoutActivityLogAsync report the matching logout later, even when
        /// App.User is null by then.
        /// </summary>
        private static async Task TrySendLoginActivityLogAsync()
        {
            if (App.User != null)
            {
                var userId = App.User.ID;

                try
                {
                    Application.Current.Properties[ActivityLog.KEY_LOG_SENT_LOGOUT] = false;
                    Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_ID] = userId;
                    Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_NAME] = App.Username;
                    Application.Current.Properties[ActivityLog.KEY_LOG_LAST_COMPANY_ID] = App.CompanyID;
                    Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_FULL_NAME] = App.User?.FullName;

                    await new ActivityLog(isLogin: true).SendAsync();
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, "Failed to send ActivityLog for login").SendAsync(true);
                }
            }
        }

        private static async Task TrySendLogoutActivityLogAsync()
        {
            // Runs only after a login has stored the flag and the logout for it has not been sent
            // yet.
            if (Application.Current.Properties.ContainsKey(ActivityLog.KEY_LOG_SENT_LOGOUT))
            {
                bool sentLogout = (bool)Application.Current.Properties[ActivityLog.KEY_LOG_SENT_LOGOUT];
                if (!sentLogout)
                {
                    try
                    {
                        // The direct casts throw if a stored value has a different type or is
                        // missing. That exception goes to the catch below, and the flag stays
                        // false.
                        var lastUserID = (Guid)Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_ID];
                        var lastCompanyID = (string)Application.Current.Properties[ActivityLog.KEY_LOG_LAST_COMPANY_ID];
                        var lastUserName = (string)Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_NAME];
                        var lastUserFullName = (string)Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_FULL_NAME];
                        // Runtime is the number of whole seconds from LastLoginDate to
                        // LastSyncDate. If the sync is 330.4 seconds after login, this gives 330.
                        // A last sync earlier than the login would give a negative number, so it
                        // is clamped to 0 before the uint cast.
                        var lastRuntime = (uint)Math.Max(Math.Round((App.LastSyncDate - App.LastLoginDate).TotalSeconds), 0);

                        // With a current user, the log is built from that user. Otherwise the
                        // identity stored at login is passed in.
                        if (App.User != null)
                            await new ActivityLog(isLogin: false, lastRuntime).SendAsync();
                        else
                            await new ActivityLog(isLogin: false, lastRuntime, lastUserID, lastUserName, lastUserFullName, lastCompanyID).SendAsync(true);

                        // Only after a successful send is the flag set and the stored identity
                        // cleared, so each login produces one logout log. A failed send leaves the
                        // flag false, and the next call tries again.
                        Application.Current.Properties[ActivityLog.KEY_LOG_SENT_LOGOUT] = true;
                        Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_ID] = Guid.Empty;
                        Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_NAME] = string.Empty;
                        Application.Current.Properties[ActivityLog.KEY_LOG_LAST_COMPANY_ID] = string.Empty;
                        Application.Current.Properties[ActivityLog.KEY_LOG_LAST_USER_FULL_NAME] = string.Empty;
                    }
                    catch (Exception ex)
                    {
                        await new ErrorLog(ex, "Failed to send ActivityLog for logout").SendAsync(true);
                    }
                }
            }
        }

        /// <summary>
        /// This is async void and its callers do not await it. It marshals to the main thread
        /// because LogIn calls it from a pool thread, and it brings the form back in place of the
        /// loading view.
        /// </summary>
        private async void DisplayErrorMessage(string message)
        {
            await MainThread.InvokeOnMainThreadAsync(() => {
                ViewModel.ErrMessage = message;
                ViewModel.ShowLoading = false;
                ViewModel.ShowForm = true;
            });
        }

        #region Events
        private void OnLoggedIn(object sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                // A successful login or logout clears any old error message from the form.
                ViewModel.ErrMessage = string.Empty;
            }
        }

        private void OnLoggedOut(object sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.ErrMessage = string.Empty;
            }
        }

        private void OnCompanyCompleted(object sender, EventArgs e)
        {
            // Pressing return in an entry moves focus to the next field, and the null checks cover
            // a page that is not fully built.
            Username?.Focus();
        }

        private void OnUsernameCompleted(object sender, EventArgs e)
        {
            Password?.Focus();
        }

        private void OnLoginButtonClicked(object sender, EventArgs e)
        {
            // LogIn starts only when EventDelay.CanInvoke returns true. The returned task is not
            // awaited and its bool is discarded; failures are reported inside LogIn.
            if (EventDelay.CanInvoke())
            {
                LogIn(Company?.Text, Username?.Text, Password?.Text?.ToEncryptedString()).ConfigureAwait(false);
            }
        }
        #endregion
    }
}
