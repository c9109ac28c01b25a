/*
 * Starts and stops the app's periodic sync and location work, choosing the mechanism from
 * App.IsInBackground. In the background it enqueues unique periodic WorkManager jobs (SyncWorker,
 * GeolocationWorker). In the foreground it cancels the matching timer tasks and starts SyncService
 * or GeolocationService through cached intents. The timers, timer tasks and work requests are
 * static, so every instance shares them. Each stop method cancels the tasks, stops any service
 * this instance started, and cancels the unique work by the same name used when it was enqueued.
 */
using Android.Content;
using Android.Runtime;
using Java.Lang;
using Java.Util;
using DalraBex.Mobile.Common;
using System;
using Xamarin.Essentials;
using static DalraBex.Mobile.Common.App;
using DateTime = System.DateTime;
using Application = Android.App.Application;
using IntentService = Android.App.IntentService;
using File = Java.IO.File;
using Platform = Xamarin.Essentials.Platform;
using AndroidX.Work;

[assembly: Xamarin.Forms.Dependency(typeof(VelleVex.Droid.BackgroundService))]

namespace VelleVex.Droid
{
    internal class BackgroundService : IBackgroundService
    {
        #region Fields

        /// <summary>
        /// Created lazily and reused, so StopLocationUpdates can stop the same service. Being
        /// per-instance, it only stops a service that this instance started.
        /// </summary>
        private Intent locationIntent = null;
        private Intent syncIntent = null;

        /// <summary>
        /// Static guard that limits StartSynchronizing to one retry after an IllegalStateException.
        /// </summary>
        private static bool IllegalStateExceptionThrown = false;
        #endregion

        /// <summary>
        /// Static and shared by all instances, but the constructor replaces these timers and tasks
        /// each time an instance is created.
        /// </summary>
        public static Timer TrackingTimer;
        public static Timer SyncTimer;

        public static LocationSyncTimerTask LocationSyncTimerTask;
        public static LocationTimerTask LocationTimerTask;
        public static SyncTimerTask SyncTimerTask;
        /// <summary>
        /// Set only when background work is scheduled; the stop methods use a non-null value to
        /// decide whether to cancel the unique work.
        /// </summary>
        public static PeriodicWorkRequest SyncWorkerRequest;
        public static PeriodicWorkRequest LocationWorkerRequest;
        #region Properties

        /// <summary>
        /// Zero ticks, so IsLocationAvailable stays false until something records a location
        /// update.
        /// </summary>
        public static DateTime LastLocationSync { get; set; } = new DateTime(0);
        public static DateTime LastLocationUpdate { get; set; } = new DateTime(0);
        public static DateTime LastSync { get => App.LastSyncDate; }
        /// <summary>
        /// Always true; no permission is actually checked here.
        /// </summary>
        public bool IsLocationAuthorizedWhenInUse { get => true; }
        public bool IsLocationAuthorizedAlways { get => true; }
        /// <summary>
        /// True while the last update plus RestService.TimeoutShort is still later than now. For
        /// example, with a 30-second timeout, an update 10 seconds ago gives true and one 40
        /// seconds ago gives false.
        /// </summary>
        public bool IsLocationAvailable => DateTime.Compare(LastLocationUpdate + RestService.TimeoutShort, DateTime.UtcNow) > 0;

        #endregion
        public BackgroundService()
        {
            SyncTimer = new Timer();
            TrackingTimer = new Timer();
            LocationSyncTimerTask = new LocationSyncTimerTask();
            SyncTimerTask = new SyncTimerTask();
            LocationTimerTask = new LocationTimerTask();
        }
        public void StartSynchronizing()
        {
            if (App.IsInBackground)
            {
                IllegalStateExceptionThrown = false;
                if (MainActivity.Instance != null)
                {
                    // Needs MainActivity.Instance, otherwise nothing is scheduled. WorkManager
                    // raises periodic intervals shorter than its 15-minute minimum to that
                    // minimum.
                    SyncWorkerRequest = PeriodicWorkRequest.Builder.From<SyncWorker>(TimeSpan.FromMilliseconds(App.SyncIntervalBackground)).SetConstraints(Constraints.None).Build();
                    // With the Keep policy, a job already enqueued under this name is left
                    // unchanged, so repeated calls do not reschedule it. The name must match
                    // CancelUniqueWork in StopSynchronizing.
                    WorkManager.GetInstance(MainActivity.Instance).EnqueueUniquePeriodicWork("SyncWorker", ExistingPeriodicWorkPolicy.Keep, SyncWorkerRequest);
                }
            }
            else
            {
                if (!SyncTimerTask.IsCancelled)
                    SyncTimerTask.Cancel();

                if (syncIntent == null)
                    syncIntent = new Intent(MainActivity.Instance, typeof(SyncService));
                try
                {
                    // Android 8 and later throw IllegalStateException when a service is started
                    // while the app is not in the foreground.
                    MainActivity.Instance.StartService(syncIntent);
                }
                catch (IllegalStateException)
                {
                    // Marks the app as backgrounded and drops the intent, then retries once
                    // through the WorkManager branch; the flag stops further recursion.
                    App.IsInBackground = true;
                    syncIntent = null;

                    if (!IllegalStateExceptionThrown)
                    {
                        IllegalStateExceptionThrown = true;
                        StartSynchronizing();
                    }
                    return;
                }
                IllegalStateExceptionThrown = false;
            }
        }
        /// <summary>
        /// async void, so callers cannot await it. Every exception, including a failed
        /// StartService, is swallowed by the catch below.
        /// </summary>
        public async void StartLocationUpdates()
        {
            try
            {
                // Either permission is enough; LocationAlways is checked only when
                // LocationWhenInUse is missing.
                bool validPermissions = await HasPermission<Permissions.LocationWhenInUse>();

                if (!validPermissions)
                    validPermissions = await HasPermission<Permissions.LocationAlways>();

                if (validPermissions)
                {
                    if (App.IsInBackground)
                    {
                        if (MainActivity.Instance != null)
                        {
                            LocationWorkerRequest = PeriodicWorkRequest.Builder.From<GeolocationWorker>(TimeSpan.FromMilliseconds(App.LocationInterval)).SetConstraints(Constraints.None).Build();
                            // This unique name must match the one cancelled in
                            // StopLocationUpdates.
                            WorkManager.GetInstance(MainActivity.Instance).EnqueueUniquePeriodicWork("LocationWorkerRequest", ExistingPeriodicWorkPolicy.Keep, LocationWorkerRequest);
                        }
                    }
                    else
                    {
                        if (!LocationSyncTimerTask.IsCancelled)
                            LocationSyncTimerTask.Cancel();

                        if (!LocationTimerTask.IsCancelled)
                            LocationTimerTask.Cancel();

                        if (locationIntent == null)
                            locationIntent = new Intent(MainActivity.Instance, typeof(GeolocationService));

                        Application.Context.StartService(locationIntent);
                    }
                }

            }
            catch
            {
                // ignored
            }
        }
        public void StopSynchronizing()
        {
            if (!SyncTimerTask.IsCancelled)
                SyncTimerTask?.Cancel();

            // Only stops the service if this instance created the intent.
            if (syncIntent != null)
                MainActivity.Instance?.StopService(syncIntent);
            if (SyncWorkerRequest != null)
                WorkManager.GetInstance(MainActivity.Instance).CancelUniqueWork("SyncWorker");
        }
        public void StopLocationUpdates()
        {
            if (!LocationTimerTask.IsCancelled)
                LocationTimerTask.Cancel();

            if (!LocationSyncTimerTask.IsCancelled)
                LocationSyncTimerTask.Cancel();

            if (locationIntent != null)
                MainActivity.Instance?.StopService(locationIntent);
            if (LocationWorkerRequest != null)
                WorkManager.GetInstance(MainActivity.Instance).CancelUniqueWork("LocationWorkerRequest");
        }
    }
}
