using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;

using Newtonsoft.Json;

using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common
{
    public class RestService
    {
        #region Constants
        private static HttpStatusCode[] errorLogHttpStatusCodeBlacklist;
        public static HttpStatusCode[] ErrorLogHttpStatusCodeBlacklist => errorLogHttpStatusCodeBlacklist ?? (errorLogHttpStatusCodeBlacklist = new HttpStatusCode[] {
            HttpStatusCode.InternalServerError,
            HttpStatusCode.ServiceUnavailable,
            HttpStatusCode.Unauthorized,
            HttpStatusCode.Forbidden,
            HttpStatusCode.RedirectKeepVerb,
            (HttpStatusCode)308 // PermanentRedirect
        });

        private static WebExceptionStatus[] errorLogWebExceptionStatusBlacklist;
        public static WebExceptionStatus[] ErrorLogWebExceptionStatusBlacklist => errorLogWebExceptionStatusBlacklist ?? (errorLogWebExceptionStatusBlacklist = new WebExceptionStatus[] {
            WebExceptionStatus.ConnectFailure,
            WebExceptionStatus.RequestProhibitedByProxy,
            WebExceptionStatus.Timeout
        });

        private static TimeSpan? timeoutMinimum;
        public static TimeSpan TimeoutMinimum => timeoutMinimum ?? (timeoutMinimum = TimeSpan.FromMilliseconds(TIMEOUT_MINIMUM)).Value;
        private static TimeSpan? timeoutShort;
        public static TimeSpan TimeoutShort => timeoutShort ?? (timeoutShort = TimeSpan.FromMilliseconds(TIMEOUT_SHORT)).Value;
        private static TimeSpan? timeoutStandard;
        public static TimeSpan TimeoutStandard => timeoutStandard ?? (timeoutStandard = TimeSpan.FromMilliseconds(TIMEOUT_STANDARD)).Value;
        private static TimeSpan? timeoutLong;
        public static TimeSpan TimeoutLong => timeoutLong ?? (timeoutLong = TimeSpan.FromMilliseconds(TIMEOUT_LONG)).Value;
        private static TimeSpan? timeoutMaximum;
        public static TimeSpan TimeoutMaximum => timeoutMaximum ?? (timeoutMaximum = TimeSpan.FromMilliseconds(TIMEOUT_MAXIMUM)).Value;
        #endregion

        #region Fields
        private const string API_KEY = "YOUR_API_KEY";
        public const int TIMEOUT_MINIMUM = 10000;
        public const int TIMEOUT_SHORT = 30000;
        public const int TIMEOUT_STANDARD = 60000;
        public const int TIMEOUT_LONG = 100000;
        public const int TIMEOUT_MAXIMUM = 300000;
        public const string URL_PAYLOAD_DOWNLOAD = "payloadDownload";
        public const string URL_PAYLOAD_UPLOAD = "payloadUpload";
        #endregion

        #region Properties
        public static HttpResponseMessage LastGetResponse { get; private set; } = null;
        public static HttpResponseMessage LastPostResponse { get; private set; } = null;
        #endregion

        #region Methods
        private HttpClientHandler GetHandler()
        {
            var handler = new HttpClientHandler();
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            }
            handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => errors == SslPolicyErrors.None;
            return handler;
        }

        private HttpClient GetClient(HttpClientHandler handler, TimeSpan timeout)
        {
            var client = new HttpClient(handler) { Timeout = timeout };

            if (!string.IsNullOrWhiteSpace(App.User?.BaseUrl)) client.BaseAddress = new Uri(App.User?.BaseUrl);

            if (string.IsNullOrWhiteSpace(client.BaseAddress?.ToString())) try
            {
                if (Application.Current?.Properties?.ContainsKey("BaseUrl") == true)
                {
                    string baseUrl = Application.Current?.Properties["BaseUrl"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(baseUrl)) client.BaseAddress = new Uri(baseUrl);
                }
            }
            catch (Exception) { }

            return client;
        }

        /// <summary>
        /// Authenticate a user using the Authenticate web service method.
        /// </summary>
        /// <param name="company">A string identifying a company code.</param>
        /// <param name="username">A string identifying a user's login name.</param>
        /// <param name="password">A string identifying a user's password.</param>
        /// <param name="version">A string identifying the app version.</param>
        /// <returns>Returns a User object containing credentials and initial settings for the user.</returns>
        public async Task<User> AuthenticateAsync(string company, string username, string password, string version)
        {
            User user = null;
            string responseText = string.Empty;

            // Build the handler to be used to make the request
            using (HttpClientHandler handler = GetHandler())
            using (HttpClient client = GetClient(handler, RestService.TimeoutMinimum))
            {
                try
                {
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("YOUR_DIRECTORY_API_KEY");

                    // The directory address is a setting, with the public directory as the default.
                    Uri baseUri = new Uri(Application.Current?.Properties.TryGetValue("DirectoryUrl", out var directoryUrl) == true && !string.IsNullOrWhiteSpace(directoryUrl as string)
                        ? (string)directoryUrl : "https://www.dratelor.com/dalrabex/webservices/customerdirectory/api/");
                    string path = "authenticate?companyid=" + WebUtility.UrlEncode(company) + "&username=" + WebUtility.UrlEncode(username) + "&userpass=" + WebUtility.UrlEncode(password) + "&appversion=" + WebUtility.UrlEncode(version);
                    Uri uri = new Uri(baseUri, path);

                    // Get the response to our request
                    var response = await client.GetAsync(uri);
                    if (response.IsSuccessStatusCode)
                    {
                        responseText = await response.Content?.ReadAsStringAsync();

                        if (responseText == null || responseText == "null")
                        {
                            return await Task.FromResult<User>(null);
                        }
                        else if (responseText.IsValidJson())
                        {
                            user = JsonConvert.DeserializeObject<User>(responseText);
                        }
                        else throw new JsonException($"Authentication received an invalid JSON response: \"{ responseText }\"");
                    }
                    else
                    {
                        if (response.StatusCode == HttpStatusCode.Found) throw new WebException($"Invalid Operation: Cannot re-direct during authentication request. url='{ response?.Headers?.Location?.AbsoluteUri }'", WebExceptionStatus.RequestProhibitedByProxy);

                        throw new RestException(response);
                    }
                }
                catch (JsonException jex)
                {
                    throw jex;
                }
                catch (SocketException sex)
                {
                    throw sex;
                }
                catch (OperationCanceledException ocex)
                {
                    throw ocex;
                }
                catch (RestException rex)
                {
                    if (!ErrorLogHttpStatusCodeBlacklist.Contains(rex.Response.StatusCode))
                    {
                        await new ErrorLog(rex).SendAsync();
                    }

                    throw rex;
                }
                catch (HttpRequestException hrex)
                {
                    if (hrex.InnerException is IOException ioex)
                    {
                        throw ioex;
                    }
                    else if (hrex.InnerException is SocketException soex)
                    {
                        throw soex;
                    }
                    else if (hrex.InnerException is AuthenticationException aex)
                    {
                        throw aex;
                    }
                    else if (hrex.InnerException is WebException wex)
                    {
                        if (!ErrorLogWebExceptionStatusBlacklist.Contains(wex.Status)) await new ErrorLog(wex, $"{ nameof(AuthenticateAsync) } received a non-blacklisted response status: { wex.Status } ({ (int)wex.Status })").SendAsync();

                        throw wex;
                    }
                    else throw hrex.InnerException;
                }
                catch (WebException wex)
                {
                    if (!ErrorLogWebExceptionStatusBlacklist.Contains(wex.Status))
                    {
                        await new ErrorLog(wex, $"{ nameof(AuthenticateAsync) } received a non-blacklisted response status: { wex.Status } ({ (int)wex.Status })").SendAsync();
                    }

                    throw wex;
                }
                catch (TypeLoadException tlex)
                {
                    await new ErrorLog(tlex, $"{ nameof(AuthenticateAsync) } was unable to resolve type of '{ tlex.TypeName }'") { InnerExceptionMessage = responseText }.SendAsync();

                    throw tlex;
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, $"{ nameof(AuthenticateAsync) } encountered an unexpected exception").SendAsync();

                    throw ex;
                }
            }

            return user;
        }

        /// <summary>
        /// A Task method that attempts to get a JSON response, and convert it to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryGetObject<T>(string url)
        {
            return await TryGetObject<T>(url, false, TimeoutLong);
        }

        /// <summary>
        /// A Task method that attempts to get a JSON response, and convert it to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="throwOnFail">A boolean value to determine whether an exception should be thrown on failure.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryGetObject<T>(string url, bool throwOnFail)
        {
            return await TryGetObject<T>(url, throwOnFail, TimeoutLong);
        }

        /// <summary>
        /// A Task method that attempts to get a JSON response, and convert it to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="timeout">A TimeSpan value to identify request timeout.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryGetObject<T>(string url, TimeSpan timeout)
        {
            return await TryGetObject<T>(url, false, timeout);
        }

        /// <summary>
        /// A Task method that attempts to get a JSON response, and convert it to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="throwOnFail">A boolean value to determine whether an exception should be thrown on failure.</param>
        /// <param name="timeout">A TimeSpan value to identify request timeout.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryGetObject<T>(string url, bool throwOnFail, TimeSpan timeout)
        {
            T result;
            try
            {
                result = await GetObject<T>(url, timeout);
            }
            catch
            {
                if (throwOnFail)
                {
                    throw;
                }
                else
                {
                    result = default;
                }
            }
            return result;
        }

        /// <summary>
        /// A Task method that attempts to get a JSON response, and convert it to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="timeout">A TimeSpan value to identify request timeout.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        private async Task<T> GetObject<T>(string url, TimeSpan timeout)
        {
            // Initialize the object that we will populate
            T result = default;
            HttpResponseMessage response = null;

            // Build the handler to be used to make the request
            using (HttpClientHandler handler = GetHandler())
            using (HttpClient client = GetClient(handler, timeout))
            {
                try
                {
                    // Send off the request and wait for a response
                    LastGetResponse = null;

                    // Create the request to get the data
                    var message = new HttpRequestMessage(HttpMethod.Get, url);
                    message.Headers.Clear();
                    message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    message.Headers.Add("Authorization", API_KEY);

                    LastGetResponse = response = await client.SendAsync(message);
                }
                catch (HttpRequestException hrex)
                {
                    if (hrex.InnerException is IOException ioex)
                    {
                        throw ioex;
                    }
                    else if (hrex.InnerException is SocketException soex)
                    {
                        throw soex;
                    }
                    else if (hrex.InnerException is AuthenticationException aex)
                    {
                        throw aex;
                    }
                    else if (hrex.InnerException is WebException wex)
                    {
                        if (!ErrorLogWebExceptionStatusBlacklist.Contains(wex.Status)) await new ErrorLog(wex, $"{ nameof(GetObject) } received a non-blacklisted response status: { wex.Status } ({ (int)wex.Status })").SendAsync();

                        throw wex;
                    }
                    else throw hrex.InnerException;
                }
                catch (InvalidOperationException ioex)
                {
                    if (App.User != null && !(ioex.Message?.Contains("An invalid request URI was provided.") ?? false))
                    {
                        await new ErrorLog(ioex, $"{ nameof(GetObject) } was unable to process the request").SendAsync();
                    }

                    throw ioex;
                }
                catch (OperationCanceledException ocex)
                {
                    throw ocex;
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, $"{ nameof(GetObject) } encountered an unexpected error").SendAsync();

                    throw ex;
                }

                string json = await response?.Content?.ReadAsStringAsync();

                try
                {
                    if (response == null) { }
                    else if (response.IsSuccessStatusCode)
                    {
                        result = JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings() { DateTimeZoneHandling = DateTimeZoneHandling.Utc, DateParseHandling = DateParseHandling.DateTimeOffset });
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized) await Login.LogOut(false);
                    else throw new RestException(response);
                }
                catch (JsonReaderException jrex)
                {
                    throw jrex;
                }
            }

            return result;
        }

        /// <summary>
        /// A Task method that attempts to post to the given url, and convert its returned JSON response to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="content">The data to add to the server's database.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryPostObject<T>(string url, object content)
        {
            return await TryPostObject<T>(url, content, false, TimeoutLong);
        }

        /// <summary>
        /// A Task method that attempts to post to the given url, and convert its returned JSON response to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="content">The data to add to the server's database.</param>
        /// <param name="throwOnFail">A boolean value to determine whether an exception should be thrown on failure.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryPostObject<T>(string url, object content, bool throwOnFail)
        {
            return await TryPostObject<T>(url, content, throwOnFail, TimeoutLong);
        }

        /// <summary>
        /// A Task method that attempts to post to the given url, and convert its returned JSON response to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="content">The data to add to the server's database.</param>
        /// <param name="timeout">A TimeSpan value to identify request timeout.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryPostObject<T>(string url, object content, TimeSpan timeout)
        {
            return await TryPostObject<T>(url, content, false, timeout);
        }

        /// <summary>
        /// A Task method that attempts to post to the given url, and convert its returned JSON response to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="content">The data to add to the server's database.</param>
        /// <param name="throwOnFail">A boolean value to determine whether an exception should be thrown on failure.</param>
        /// <param name="timeout">A TimeSpan value to identify request timeout.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        public async Task<T> TryPostObject<T>(string url, object content, bool throwOnFail, TimeSpan timeout)
        {
            T result;
            try
            {
                result = await PostObject<T>(url, content, timeout);
            }
            catch
            {
                if (throwOnFail)
                {
                    throw;
                }
                else
                {
                    result = default;
                }
            }
            return result;
        }

        /// <summary>
        /// A Task method that attempts to post to the given url, and convert its returned JSON response to a single object.
        /// </summary>
        /// <typeparam name="T">The type to convert the server response.</typeparam>
        /// <param name="url">A relative URL to use as a request.</param>
        /// <param name="content">The data to add to the server's database.</param>
        /// <param name="timeout">A TimeSpan value to identify request timeout.</param>
        /// <returns>Returns a item converted from JSON.</returns>
        private async Task<T> PostObject<T>(string url, object content, TimeSpan timeout)
        {
            // Initialize the object that we will populate
            T result = default;
            HttpResponseMessage postResponse = null;

            // Build the handler to be used to make the request
            using (HttpClientHandler handler = GetHandler())
            using (HttpClient client = GetClient(handler, timeout))
            {
                try
                {
                    // Send off the request and wait for a response
                    LastPostResponse = null;

                    var message = new HttpRequestMessage(HttpMethod.Post, url);

                    // Serialize the object and give it the correct headers
                    string json = JsonConvert.SerializeObject(content);
                    message.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    // Add the security key
                    message.Headers.Clear();
                    message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    message.Headers.Add("Authorization", API_KEY);

                    LastPostResponse = postResponse = await client.SendAsync(message);
                }
                catch (HttpRequestException hrex)
                {
                    if (hrex.InnerException is IOException ioex)
                    {
                        throw ioex;
                    }
                    else if (hrex.InnerException is SocketException soex)
                    {
                        throw soex;
                    }
                    else if (hrex.InnerException is AuthenticationException aex)
                    {
                        throw aex;
                    }
                    else if (hrex.InnerException is WebException wex)
                    {
                        if (!ErrorLogWebExceptionStatusBlacklist.Contains(wex.Status))
                        {
                            await new ErrorLog(wex, $"{ nameof(PostObject) } received a non-blacklisted response status: { wex.Status } ({ (int)wex.Status })").SendAsync();
                        }

                        throw wex;
                    }
                    else throw hrex.InnerException;
                }
                catch (InvalidOperationException ioex)
                {
                    if (App.User != null && !(ioex.Message?.Contains("An invalid request URI was provided.") ?? false))
                    {
                        await new ErrorLog(ioex, $"{ nameof(PostObject) } was unable to process the request").SendAsync();
                    }

                    throw ioex;
                }
                catch (OperationCanceledException ocex)
                {
                    throw ocex;
                }
                catch (Exception ex)
                {
                    await new ErrorLog(ex, $"{ nameof(PostObject) } encountered an unexpected error").SendAsync();

                    throw ex;
                }

                // Parse results
                string responseText = await postResponse?.Content?.ReadAsStringAsync();

                try
                {
                    if (postResponse == null) { }
                    else if (postResponse.IsSuccessStatusCode)
                    {
                        result = JsonConvert.DeserializeObject<T>(responseText, new JsonSerializerSettings() { DateTimeZoneHandling = DateTimeZoneHandling.Utc, DateParseHandling = DateParseHandling.DateTimeOffset });
                    }
                    else if (postResponse.StatusCode == HttpStatusCode.Unauthorized) await Login.LogOut(false);
                    else throw new RestException(postResponse);
                }
                catch (JsonReaderException jrex)
                {
                    throw jrex;
                }
            }

            return result;
        }

        public async Task<bool> TryPostOrderViewedAsync(Order order, bool viewed)
        {
            if (App.User is User user)
            {
                Guid userId = user.ID;

                return await Task.Run(async () =>
                {
                    try
                    {
                        if (order.IsAssignedToUser && (viewed ^ order.Viewed))
                        {
                            order.Viewed = viewed;
                            order.ClientChanged = true;

                            if (viewed)
                            {
                                // Remember when this user viewed the order, so that we can compare it to the modification date later, if it exists.
                                order.DateViewed = DateTime.UtcNow;
                            }
                            else
                            {
                                order.DateViewed = null;
                            }

                            await App.Database.InsertOrReplaceAsync(order);

                            if (Device.RuntimePlatform == Device.iOS)
                            {
                                int numUnread = await App.Database.GetUnreadOrdersCountAsync();

                                // On iOS you MUST obtain user permission to display notifications. If notifications aren't allowed, nothing will happen.
                                DependencyService.Get<INotificationService>().SetBadgeNumber(numUnread);
                            }

                            if (App.IsNetworkAvailable && viewed)
                            {
                                await TryPostObject<object>($"orderviewed?orderID={ order.ID }&userID={ userId }", content: default, TimeoutShort);
                            }

                            return true;
                        }
                    }
                    catch (JsonException) { }
                    catch (Exception ex)
                    {
                        await new ErrorLog(ex, $"{ nameof(TryPostOrderViewedAsync) } encountered an unexpected exception.").SendAsync();
                    }

                    return false;
                });
            }
            else
            {
                // Log the user out, here
                await Login.LogOut(false);
                return false;
            }
        }

        public async Task<bool> TryGetCanAlterOrderDriverAsync(Order order)
        {
            if (App.IsNetworkAvailable)
            {
                return await Task.Run(async () =>
                {
                    try
                    {
                        if (App.User is User user)
                        {
                            return await App.Service.TryGetObject<bool>($"canAlterOrderDriver/{ order.ID }/{ user.ID }", throwOnFail: true, TimeoutMinimum);
                        }
                        else
                        {
                            await Login.LogOut(false);
                            return false;
                        }
                    }
                    catch
                    {
                        return true;
                    }
                });
            }
            else return true;
        }

        public async Task<bool> TryGetCanAlterOrderDriverAsync(IEnumerable<Order> orders)
        {
            if (orders != null && orders.Count() > 0)
            {
                if (App.User != null)
                {
                    return await Task.Run(async () =>
                    {
                        try
                        {
                            foreach (Order order in new List<Order>(orders))
                            {
                                if (!await TryGetCanAlterOrderDriverAsync(order)) return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            await new ErrorLog(ex, $"{ nameof(TryGetCanAlterOrderDriverAsync) } encountered an unexpected exception.").SendAsync();
                        }

                        return true;
                    });
                }
                else await Login.LogOut(false);
            }

            return false;
        }
        #endregion
    }
}
