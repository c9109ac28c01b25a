// The start: does Android's part on the device stand-in. It launches SplashActivity as the launcher would, runs the
// main looper until Ctrl+C, and prints what the device shows (pages, alerts, toasts, notifications, ...).
// Usage: dotnet run --project example -- [directory URL, e.g. http://127.0.0.1:5080/directory/]
using System;
using System.Threading;
using Android;
using Android.OS;

if (args.Length > 0)
    DeviceState.SetAppProperty("DirectoryUrl", args[0]);

DeviceState.Recorded += Console.WriteLine;
Console.WriteLine($"launching {typeof(VelleVex.Droid.SplashActivity).FullName}");
DeviceState.OpenApp();

var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
Looper.MainLooper.RunUntil(() => stop.IsSet, Timeout.InfiniteTimeSpan);
