/*
 * Runs periodic data syncs on Android in two ways. SyncService, a sticky service that cannot be
 * bound, schedules the SyncTimerTask held by BackgroundService on its java.util.Timer at the
 * foreground sync interval, and cancels the task when destroyed. SyncTimerTask syncs once the
 * initial sync is done, no sync is running and a full interval has passed since the last sync,
 * otherwise it waits for that time. SyncWorker is a WorkManager job that syncs for a signed-in
 * user and asks for a retry on failure or timeout.
 */
using Android.Content;
using Android.App;
using Android.OS;
using System;
using System.Linq;
using System.Threading.Tasks;
using AndroidX.Work;
using DalraBex.Mobile.Common;
using Common = DalraBex.Mobile.Common;

namespace VelleVex.Droid
{
    [Service(Exported = false)]
    class SyncService : Service
    {
        public override IBinder OnBind(Intent intent) => null;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                if (BackgroundService.SyncTimerTask != null)
                {
                    // IsScheduled is set on the task's first Run and cleared by Cancel, so
                    // scheduling happens only for a task that has not run yet or was cancelled.
                    if (!BackgroundService.SyncTimerTask.IsScheduled)
                    {
                        if (BackgroundService.SyncTimer != null)
                        {
                            try
                            {
                                BackgroundService.SyncTimer.Purge();
                                BackgroundService.SyncTimer.Schedule(BackgroundService.SyncTimerTask, Common.App.SyncIntervalForeground, Common.App.SyncIntervalForeground);
                            }
                            catch (Java.Lang.IllegalArgumentException)
                            {
                                // java.util.Timer rejects a negative delay or a non-positive
                                // period, so a fresh task falls back to the default interval of
                                // one minute.
                                BackgroundService.SyncTimerTask = new SyncTimerTask();
                                BackgroundService.SyncTimer.Schedule(BackgroundService.SyncTimerTask, Common.App.DEFAULT_INTERVAL_SYNC_FOREGROUND, Common.App.DEFAULT_INTERVAL_SYNC_FOREGROUND);
                            }
                            catch (Java.Lang.IllegalStateException)
                            {
                                // java.util.Timer throws this when the task was already scheduled
                                // or cancelled, or the timer was cancelled; a task can be
                                // scheduled only once, so a new one replaces it, and a second
                                // throw is absorbed by the outer catch.
                                BackgroundService.SyncTimerTask = new SyncTimerTask();
                                BackgroundService.SyncTimer.Schedule(BackgroundService.SyncTimerTask, Common.App.SyncIntervalForeground, Common.App.SyncIntervalForeground);
                            }
                            catch (Exception ex)
                            {
                                new Common.Logging.ErrorLog(ex, "Failed to start SyncService").Send(true);
                            }
                        }
                    }
                }
            }
            catch (Java.Lang.IllegalStateException)
            {
            }

            // Sticky asks Android to recreate the service after it is killed, which calls this
            // method again.
            return StartCommandResult.Sticky;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            BackgroundService.SyncTimerTask?.Cancel();
            BackgroundService.SyncTimer.Purge();
        }
    }

    class SyncTimerTask : Java.Util.TimerTask
    {
        public bool IsScheduled = false;
        public bool IsCancelled = false;

        bool CanSync
        {
            get
            {
                return !IsCancelled && Common.App.InitialSyncCompleted && !Common.App.SyncManager.IsSynchronizing && DateTime.UtcNow >= CanSyncDate;
            }
        }

        DateTime CanSyncDate
        {
            get
            {
                // Example: with LastSync at 10:00:00 and an interval of 60000 ms, syncing is
                // allowed from 10:01:00.
                return BackgroundService.LastSync + TimeSpan.FromMilliseconds(Common.App.SyncIntervalForeground);
            }
        }

        /// <summary>
        /// The Timer calls this every period and this async void method hands control back at its
        /// first await, so runs can overlap; the IsSynchronizing check in CanSync keeps them from
        /// syncing together.
        /// </summary>
        public override async void Run()
        {
            IsScheduled = true;
            IsCancelled = false;

            try
            {


                // When CanSync fails for a reason other than time, CanSyncDate is already past and
                // this run does nothing.
                if (CanSync)
                {
                    await Common.App.SynchronizeAsync(true, true, true);
                }
                else if (CanSyncDate > DateTime.UtcNow)
                {
                    // Wait until the appointed time so that syncs do not overlap
                    do
                    {
                        try
                        {
                            // Example: a CanSyncDate 1500 ms ahead waits 1500 ms; a zero wait, or
                            // one too large for an int, waits a full sync interval instead.
                            double waitBuffer = Math.Max((CanSyncDate - DateTime.UtcNow).TotalMilliseconds, 0);
                            if (waitBuffer == 0 || waitBuffer >= int.MaxValue)
                                waitBuffer = Common.App.SyncIntervalForeground;

                            await Task.Delay(Convert.ToInt32(waitBuffer));
                        }
                        catch (Exception ex)
                        {
                            await new Common.Logging.ErrorLog(ex).SendAsync(true);
                        }
                    }
                    while (CanSyncDate > DateTime.UtcNow);

                    if (CanSync)
                    {
                        await Common.App.SynchronizeAsync(true, true, true);
                    }
                }
            }
            catch { }
        }

        public override bool Cancel()
        {
            // TimerTask.cancel returns false for a task that was never scheduled or was already
            // cancelled, so IsCancelled stays false then.
            IsCancelled = base.Cancel();
            IsScheduled = false;

            return IsCancelled;
        }
    }

    // https://stackoverflow.com/questions/38924617/background-task-in-xamarin-forms
    class SyncWorker : Worker
    {
        public SyncWorker(Context context, WorkerParameters workerParameters) : base(context, workerParameters)
        {
        }

        public override Result DoWork()
        {
            try
            {
                // DoWork must return its result synchronously, so it blocks on the async sync with
                // a time limit.
                var task = Task.Run(() => SynchronizeAsync());
                // A sync that times out or fails (-1) asks for a retry, as does a wait that throws.
                if (!task.Wait(Common.RestService.TimeoutLong) || task.Result < 0) return Result.InvokeRetry();
            }
            catch { return Result.InvokeRetry(); }

            return Result.InvokeSuccess();
        }

        async Task<int> SynchronizeAsync()
        {
            try
            {
                // With no signed-in user the run counts as a success with nothing synced,
                // returning 0 rather than -1.
                if (Common.App.User != null)
                {
                    var results = await Common.App.SynchronizeAsync(true, true, true);
                    return results?.TotalCount ?? 0;
                }
            }
            catch { return -1; }

            return 0;
        }


    }

}
