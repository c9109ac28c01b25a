/*
 * A WorkManager worker that pushes the latest stored position to the server when a fix newer than
 * the last successful sync exists. It uses the same BackgroundService timestamps as the
 * timer-based sync task, blocking the worker thread for up to RestService.TimeoutLong while the
 * async sync runs.
 */
using System;
using System.Threading.Tasks;

using Android.Content;
using Android.Util;

using AndroidX.Work;

using DalraBex.Mobile.Common;

namespace VelleVex.Droid
{
    class GeolocationSyncWorker : Worker
    {
        #region Properties
        public bool IsUpdating = false;
        #endregion
        #region Methods
        public GeolocationSyncWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters) { }

        public override ListenableWorker.Result DoWork()
        {
            // With no newer fix, nothing is sent and the work reports success.
            if (!IsUpdating && BackgroundService.LastLocationSync < BackgroundService.LastLocationUpdate)
            {
                try
                {
                    IsUpdating = true;

                    var syncTask = Task.Run(async () =>
                    {
                        // Synchronize Latest Location
                        if (await App.SyncManager.TrySynchronizePosition() > 0)
                        {
                            // Update Background Service Latest Sync Position Time
                            BackgroundService.LastLocationSync = DateTime.UtcNow;
                        }
                    });

                    // WaitAll with a timeout returns false instead of throwing when time runs out.
                    // An exception from the sync arrives as an AggregateException and is caught
                    // below.
                    Task.WaitAll(new Task[] { syncTask }, RestService.TimeoutLong);
                }
                catch
                {
                    // Retry asks WorkManager to run this work again later with its backoff policy.
                    return Result.InvokeRetry();
                }
                finally
                {
                    IsUpdating = false;
                }
            }

            return Result.InvokeSuccess();
        }
        #endregion
    }
}
