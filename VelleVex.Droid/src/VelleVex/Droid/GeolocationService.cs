/*
 * Runs location tracking on a Java timer inside an Android service. When started, the service
 * schedules two timer tasks on the shared timer held by BackgroundService: one reads the device
 * location and stores it, and the other pushes the stored position to the server. The two tasks
 * talk to each other only through BackgroundService's LastLocationUpdate and LastLocationSync
 * timestamps. The location task advances the first after each stored fix, and the sync task acts
 * only while the last sync is older than that. Each task keeps its own IsScheduled, IsCancelled
 * and IsUpdating flags, and destroying the service cancels both tasks and purges the timer.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;

using Java.Lang;
using Java.Util;

using DalraBex.Mobile.Common;
using DalraBex.Mobile.Common.Logging;

using Xamarin.Essentials;

using Application = Xamarin.Forms.Application;

namespace VelleVex.Droid
{
    [Service(Exported = false)]
    class GeolocationService : Service
    {
        #region Methods
        /// <summary>
        /// Returning null means the service cannot be bound, so it only ever runs through start
        /// commands.
        /// </summary>
        public override IBinder? OnBind(Intent intent) => null;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                // Schedules only when the timer and both tasks exist and neither task reports
                // IsScheduled. IsScheduled becomes true on a task's first Run and false on Cancel,
                // so a repeated start command while tracking runs does nothing.
                if (BackgroundService.TrackingTimer is not null && BackgroundService.LocationTimerTask is not null && BackgroundService.LocationSyncTimerTask is not null && !BackgroundService.LocationTimerTask.IsScheduled && !BackgroundService.LocationSyncTimerTask.IsScheduled)
                {
                    try
                    {
                        // Purge drops already-cancelled tasks from the timer queue before the
                        // tasks are scheduled again.
                        BackgroundService.TrackingTimer?.Purge();
                        // A delay of 0 takes the first fix at once, then repeats every
                        // App.LocationInterval; java.util.Timer delays and periods are in
                        // milliseconds.
                        BackgroundService.TrackingTimer?.Schedule(BackgroundService.LocationTimerTask, 0, App.LocationInterval);
                        BackgroundService.TrackingTimer?.Schedule(BackgroundService.LocationSyncTimerTask, 0, App.LocationSyncInterval);
                    }
                    catch (IllegalArgumentException)
                    {
                        // An invalid delay or period comes from the configured intervals, so the
                        // new tasks fall back to the default intervals (one minute) as delay and period. A
                        // location task the first Schedule took is cancelled, not left running.
                        BackgroundService.LocationTimerTask.Cancel();
                        BackgroundService.LocationTimerTask = new LocationTimerTask();
                        BackgroundService.LocationSyncTimerTask = new LocationSyncTimerTask();

                        BackgroundService.TrackingTimer?.Schedule(BackgroundService.LocationTimerTask, App.DEFAULT_INTERVAL_LOCATION, App.DEFAULT_INTERVAL_LOCATION);
                        BackgroundService.TrackingTimer?.Schedule(BackgroundService.LocationSyncTimerTask, App.DEFAULT_INTERVAL_LOCATION_SYNC, App.DEFAULT_INTERVAL_LOCATION_SYNC);
                    }
                    catch (IllegalStateException)
                    {
                        // java.util.Timer throws IllegalStateException when a task was already
                        // scheduled or cancelled. A TimerTask can never be scheduled twice, so
                        // fresh instances are created and scheduled with the configured intervals.
                        BackgroundService.LocationTimerTask = new LocationTimerTask();
                        BackgroundService.LocationSyncTimerTask = new LocationSyncTimerTask();

                        BackgroundService.TrackingTimer?.Schedule(BackgroundService.LocationTimerTask, 0, App.LocationInterval);
                        BackgroundService.TrackingTimer?.Schedule(BackgroundService.LocationSyncTimerTask, 0, App.LocationSyncInterval);
                    }
                    catch (System.Exception ex)
                    {
                        // Any other failure is logged and the service still returns normally.
                        new ErrorLog(ex, "Failed to start LocationService").Send(true);
                    }
                }
            }
            catch (IllegalStateException)
            {

            }

            // NotSticky means Android does not recreate the service after killing the process;
            // tracking resumes only with the next start command.
            return StartCommandResult.NotSticky;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // Cancelling stops future runs of both tasks, and Purge removes them from the queue.
            // The timer itself stays alive, so a later start command can schedule new tasks on it.
            BackgroundService.LocationTimerTask?.Cancel();
            BackgroundService.LocationSyncTimerTask?.Cancel();
            BackgroundService.TrackingTimer?.Purge();
        }
        #endregion
    }

    /// <summary>
    /// Timer task that pushes the latest stored position to the server whenever a fix newer than
    /// the last successful sync exists.
    /// </summary>
    class LocationSyncTimerTask : TimerTask
    {
        #region Properties
        /// <summary>
        /// Public flags read by GeolocationService: IsScheduled marks that a run has happened,
        /// IsCancelled blocks further runs, and IsUpdating skips ticks while a sync is pending.
        /// </summary>
        public bool IsScheduled = false;
        public bool IsCancelled = false;
        public bool IsUpdating = false;
        #endregion

        #region Methods
        #pragma warning disable CS4014
        /// <summary>
        /// Run is async void, so the timer thread is released at the first await and the next
        /// period can fire mid-sync; IsUpdating makes that tick do nothing. Example: if the last
        /// sync was at 10:00 and the last update at 10:01, the task syncs. If both are 10:00, it
        /// skips. LastLocationSync moves only when TrySynchronizePosition returns more than 0, so a
        /// result of 0 leaves the condition true and the next period tries again.
        /// </summary>
        public override async void Run()
        {
            if (!IsCancelled && !IsUpdating && BackgroundService.LastLocationSync < BackgroundService.LastLocationUpdate)
            {
                try
                {
                    IsCancelled = false;
                    IsScheduled = true;
                    IsUpdating = true;

                    // Synchronize Latest Location
                    if (await App.SyncManager.TrySynchronizePosition() > 0)
                    {
                        // Update Background Service Latest Sync Position Time
                        BackgroundService.LastLocationSync = DateTime.UtcNow;
                    }
                }
                catch (System.Exception ex)
                {
                    // The error is logged and the task keeps its schedule; finally clears
                    // IsUpdating so the next period can retry.
                    await new ErrorLog(ex).SendAsync(true);
                }
                finally
                {
                    IsUpdating = false;
                }
            }
        }

        /// <summary>
        /// IsCancelled takes base.Cancel's result, which is true only when this call stopped a
        /// pending execution.
        /// </summary>
        public override bool Cancel()
        {
            IsCancelled = base.Cancel();
            IsScheduled = false;

            return IsCancelled;
        }
        #endregion
    }

    /// <summary>
    /// Timer task that takes one location fix per run and saves it as a Position in the local
    /// database.
    /// </summary>
    class LocationTimerTask : TimerTask
    {
        #region Fields
        protected static readonly GeolocationAccuracy DesiredAccuracy = GeolocationAccuracy.Best;
        /// <summary>
        /// Static, so replacement task instances created by the service reuse the same
        /// Best-accuracy request, with RestService.TimeoutShort as its timeout.
        /// </summary>
        protected static readonly GeolocationRequest GeoRequest = new GeolocationRequest(DesiredAccuracy, RestService.TimeoutShort);
        /// <summary>
        /// Shared by all instances and overwritten on every run.
        /// </summary>
        protected static Xamarin.Essentials.Location LastLocation;
        protected static Position LastPosition;
        #endregion
        #region Properties
        public bool IsScheduled = false;
        public bool IsCancelled = false;
        public bool IsUpdating = false;
        #endregion
        #region Methods
        public override async void Run()
        {
            if (!IsCancelled && !IsUpdating)
            {
                try
                {
                    IsCancelled = false;
                    IsScheduled = true;
                    IsUpdating = true;

                    // This can yield null when no fix is available, which the check below filters
                    // out.
                    LastLocation = await Geolocation.GetLocationAsync(GeoRequest);

                    // IsCancelled is checked again because Cancel can run during the await. Fixes
                    // from a mock provider, or taken with no signed-in user, are dropped and do
                    // not advance LastLocationUpdate.
                    if (!IsCancelled && 
                        App.User is not null && 
                        LastLocation is not null && 
                        !LastLocation.IsFromMockProvider)
                    {
                        // Update our Background Service LastLocationUpdate
                        BackgroundService.LastLocationUpdate = DateTime.UtcNow;

                        // Save our Latest Position (may not be latest stray)
                        LastPosition = LastLocation.ToPosition();

                        // Latest Position into Database
                        await App.Database.InsertOrReplaceAsync(LastPosition);
                    }
                }
                catch (FeatureNotSupportedException) { }
                catch (FeatureNotEnabledException) { }
                catch (PermissionException) { }
                catch (System.Exception) { }
                finally
                {
                    IsUpdating = false;
                }
            }
        }

        /// <summary>
        /// Unlike the sync task, this also clears IsUpdating.
        /// </summary>
        public override bool Cancel()
        {
            IsCancelled = base.Cancel();
            IsScheduled = false;
            IsUpdating = false;

            return IsCancelled;
        }
        #endregion
    }
}
