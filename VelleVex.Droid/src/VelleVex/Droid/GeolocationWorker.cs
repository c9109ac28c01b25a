/*
 * A WorkManager worker that takes one location fix, stores it, advances LastLocationUpdate,
 * refreshes the app's location-availability flag and then tries to sync it, all inside one
 * background task. DoWork waits for that task for up to RestService.TimeoutShort. Location and
 * database errors are swallowed inside the task and end in success; only failures outside it lead
 * to a retry.
 */
using System;
using System.Threading.Tasks;

using Android.Content;
using Android.Util;

using AndroidX.Work;

using Xamarin.Essentials;

using Application = Xamarin.Forms.Application;

using DalraBex.Mobile.Common;
using Android.OS;

namespace VelleVex.Droid
{
    class GeolocationWorker : Worker
    {
        #region Fields
        /// <summary>
        /// High accuracy, against Best in the timer-based task, with the same TimeoutShort that
        /// bounds the wait in DoWork.
        /// </summary>
        protected static readonly GeolocationAccuracy DesiredAccuracy = GeolocationAccuracy.High;
        protected static readonly GeolocationRequest GeoRequest = new GeolocationRequest(DesiredAccuracy, RestService.TimeoutShort);
        protected static Xamarin.Essentials.Location LastLocation;
        protected static Position LastPosition;
        #endregion
        #region Properties
        public bool IsUpdating = false;
        #endregion
        #region Methods
        public GeolocationWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters) { }

        public override ListenableWorker.Result DoWork()
        {
            try
            {
                if (!IsUpdating)
                {
                    IsUpdating = true;

                    var locationTask = Task.Run(async () =>
                    {
                        try
                        {
                            LastLocation = await Geolocation.GetLocationAsync(GeoRequest);

                            // The fix counts only with a signed-in user, a non-null location and a
                            // provider that is not a mock.
                            if (App.User is not null && LastLocation is not null && !LastLocation.IsFromMockProvider)
                            {
                                LastPosition = LastLocation.ToPosition();

                                // The position is stored before LastLocationUpdate is set, so that
                                // timestamp advances only after the row is saved.
                                await App.Database.InsertOrReplaceAsync(LastPosition);

                                // Update our Background Service LastLocationUpdate
                                BackgroundService.LastLocationUpdate = DateTime.UtcNow;

                                // Refresh Global Location Availability since we are able to get a Location
                                if (!App.IsLocationAvailable) App.RefreshLocationAvailability();

                                // Synchronize our Latest Location
                                if (await App.SyncManager.TrySynchronizePosition() > 0) BackgroundService.LastLocationSync = DateTime.UtcNow;
                            }
                        }
                        catch (FeatureNotSupportedException) { }
                        catch (FeatureNotEnabledException) { }
                        catch (PermissionException) { }
                        catch (Exception) { }
                    });

                    // The wait uses the same TimeoutShort as the location request, so it can
                    // return false without an exception while the store or sync is still running.
                    // That work continues on the thread pool, and DoWork reports success.
                    Task.WaitAll(new Task[] { locationTask }, RestService.TimeoutShort);
                }
            }
            catch
            {
                return Result.InvokeRetry();
            }
            finally
            {
                // Runs on both the success and retry paths, so IsUpdating never stays set.
                IsUpdating = false;
            }

            return Result.InvokeSuccess();
        }
        #endregion
    }
}
