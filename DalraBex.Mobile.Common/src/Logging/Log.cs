/*
 * Abstract base for log records stored with sqlite-net, keyed by a Guid primary key created in the
 * constructor. Property initializers stamp each new record with the current App client, user,
 * company, program version and device details, and derived constructors may overwrite them
 * afterwards.
 */
using SQLite;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common.Logging
{
    public abstract class Log
    {
        // Properties
        [PrimaryKey, Unique, NotNull]
        public Guid ID { get; set; }

        public Guid ClientID { get; set; } = App.ClientID;
        
        /// <summary>
        /// Guid.Empty when no user is signed in.
        /// </summary>
        public Guid UserID { get; set; } = App.User != null ? App.User.ID : Guid.Empty;

        /// <summary>
        /// iOS is recorded as 6 and every other platform as 7.
        /// </summary>
        public int ProgramType { get; set; } = Device.RuntimePlatform == Device.iOS ? 6 : 7;

        public string ProgramVersion { get; set; } = Globals.Version;

        public string IPAddress { get; set; } = string.Empty;

        public string DeviceName { get; set; } = $"{DeviceInfo.Name} ({DeviceInfo.Manufacturer} {DeviceInfo.Model} <{DeviceInfo.Platform} {DeviceInfo.VersionString}>)";

        public string UserName { get; set; } = App.Username;

        public string CompanyID { get; set; } = App.CompanyID;

        public Log() => ID = Guid.NewGuid();
    }
}
