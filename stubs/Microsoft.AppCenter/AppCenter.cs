// Stand-in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes
// (not served by the package registry): only the members this app uses. Nothing is sent anywhere.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>True once Start was called; the services passed to it are kept in StartedServices.</summary>
        public static bool Started { get; private set; }
        public static List<Type> StartedServices { get; } = new List<Type>();

        public static void Start(string appSecret, params Type[] services)
        {
            Started = true;
            StartedServices.AddRange(services);
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        /// <summary>Every tracked event in order: name and properties (null when none were given).</summary>
        public static List<KeyValuePair<string, IDictionary<string, string>>> Events { get; } = new List<KeyValuePair<string, IDictionary<string, string>>>();

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            lock (Events) Events.Add(new KeyValuePair<string, IDictionary<string, string>>(name, properties));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);
    public delegate void SendingErrorReportEventHandler(object sender, SendingErrorReportEventArgs e);
    public delegate void SentErrorReportEventHandler(object sender, SentErrorReportEventArgs e);

    public class ErrorReport { }
    public class SendingErrorReportEventArgs : EventArgs { }
    public class SentErrorReportEventArgs : EventArgs { }

    public class ErrorAttachmentLog
    {
        public string Text { get; private set; }
        public string FileName { get; private set; }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
            => new ErrorAttachmentLog { Text = text, FileName = fileName };
    }

    public static class Crashes
    {
        /// <summary>What HasCrashedInLastSessionAsync answers; false unless a test sets it.</summary>
        public static bool CrashedInLastSession { get; set; }

        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

#pragma warning disable CS0067 // no crash reports are sent on this machine
        public static event SendingErrorReportEventHandler SendingErrorReport;
        public static event SentErrorReportEventHandler SentErrorReport;
#pragma warning restore CS0067

        public static Task<bool> HasCrashedInLastSessionAsync() => Task.FromResult(CrashedInLastSession);
    }
}
