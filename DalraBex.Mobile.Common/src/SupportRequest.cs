/*
 * Carries a support message with user details. The device platform, OS version and Globals.Version
 * fill in from Xamarin.Essentials when each instance is created.
 */
using System;

using Xamarin.Essentials;

namespace DalraBex.Mobile.Common {
	public class SupportRequest {
		public Guid UserID { get; set; }
		public string UserName { get; set; }
		public string CompanyID { get; set; }

		public string Name { get; set; }
		public string Email { get; set; }
		public string Message { get; set; }
		public string DeviceOS { get; set; } = DeviceInfo.Platform.ToString();
		public string DeviceOSVersion { get; set; } = DeviceInfo.VersionString;
		public string Version { get; set; } = Globals.Version;
	}
}
