/*
 * Saves a log record to the app's local database with insert-or-replace. Every exception is
 * swallowed, so logging never fails the caller.
 */
using Xamarin.Forms.Internals;

namespace DalraBex.Mobile.Common
{
    public static class LogExtensions
    {
        public static async System.Threading.Tasks.Task SendAsync<TLog>(this TLog log, bool upload = true) where TLog : new()
        {
            try {
                await App.Database.InsertOrReplaceAsync(log);

                if (upload && App.User != null && App.IsNetworkAvailable)
                {
                }
            }
            catch { }
        }
         
        /// <summary>
        /// Being async void, this cannot be awaited and its completion cannot be observed, so the
        /// write runs fire-and-forget. Use SendAsync when ordering matters.
        /// </summary>
        public static async void Send<TLog>(this TLog log, bool upload = true) where TLog : new()
        {
            try
            {
                await App.Database.InsertOrReplaceAsync(log);

                if (upload && App.User != null && App.IsNetworkAvailable)
                {
                }
            }
            catch { }
        }
    }
}
