using System;
using System.Data.SqlTypes;

namespace DalraBex.Mobile.Common {
	public class UserAvailability {
		private DateTime _nextAvailabilityChange;

		public UserAvailability() {
			// Starts at the SQL Server minimum date so the value always fits a SQL datetime
			// column.
			_nextAvailabilityChange = SqlDateTime.MinValue.Value;
		}

		/// <summary>
		/// ID of the user availability record.
		/// </summary>
		public Guid ID { get; set; } = Guid.Empty;

		/// <summary>
		/// ID of the user for this availability record.
		/// </summary>
		public Guid UserID { get; set; } = Guid.Empty;

		/// <summary>
		/// Flag indicating whether or not the user is available for new orders.
		/// </summary>
		public bool IsAvailable { get; set; } = false;

		/// <summary>
		/// Text description of the current driver status.
		/// </summary>
		public string CurrentStatus { get; set; }

		/// <summary>
		/// Timestamp when the status last changed, in Coordinated Universal Time (UTC).
		/// </summary>
		public DateTime LastStatusChange { get; set; } = DateTime.UtcNow;

		/// <summary>
		/// Recorded GPS position of the driver when the status last changed.
		/// </summary>
		public string LastStatusChangePosition { get; set; } = Guid.Empty.ToString();

		/// <summary>
		/// Time when the driver will switch availability status, in Coordinated Universal Time (UTC).
		/// </summary>
		public DateTime NextAvailabilityChange {
			get => _nextAvailabilityChange;
			set {
				// Values at or below the SQL minimum are silently ignored, so the field can never
				// be reset below it.
				if(_nextAvailabilityChange != value && value > SqlDateTime.MinValue.Value) {
					_nextAvailabilityChange = value;
				}
			}
		}
	}
}
