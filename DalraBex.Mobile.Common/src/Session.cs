/*
 * Records one login session of a user as a SQLite row, holding login and logout times, the vehicle
 * and mileage readings. It can serialize itself to JSON with Json.NET.
 */
using System;

using Newtonsoft.Json;

using SQLite;

namespace DalraBex.Mobile.Common {
	public class Session {
		private DateTime? _logInTime;
		private DateTime? _logOutTime;

		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }
		public Guid UserID { get; set; }
		public int? LogInType { get; set; }

		public DateTime? LogInTime {
			get {
				if(_logInTime.HasValue) {
					return _logInTime.Value;
				}
				return null;
			}
			set {
				if(value.HasValue) {
					_logInTime = value.Value;
				} else {
					_logInTime = null;
				}
			}
		}

		public DateTime? LogOutTime {
			get {
				if(_logOutTime.HasValue) {
					return _logOutTime.Value;
				}
				return null;
			}
			set {
				if(value.HasValue) {
					_logOutTime = value.Value;
				} else {
					_logOutTime = null;
				}
			}
		}

		public Guid? VehicleID { get; set; }

		public int? StartMileage { get; set; }
		public int? EndMileage { get; set; }

		public Guid? LastModifiedBy { get; set; }
		public long SyncVersion { get; set; }
		public bool ClientChanged { get; set; }
		public bool? Archived { get; set; }

		[Ignore]
		public bool IsClockedIn => LogInTime.HasValue && VehicleID.HasValue;

		public String ToJsonString() {
			return JsonConvert.SerializeObject(this);
		}
	}
}
