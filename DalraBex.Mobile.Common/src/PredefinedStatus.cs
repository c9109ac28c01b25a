/*
 * Describes a selectable order status synced as a SQLite row, with a decimal Level and flags
 * deciding what extra data, checks and scans choosing it asks for.
 */
using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	public class PredefinedStatus {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public string Name { get; set; }

		public decimal Level { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }

		/// <summary>
		/// What choosing this status captures with the order (read by EditOrder's Save).
		/// </summary>
		public bool SetDescription { get; set; }
		public bool SetPhoto { get; set; }
		public bool SetSignature { get; set; }
		public bool SetIDCheck { get; set; }
		public bool SetEmpty { get; set; }
		public bool SetGPS { get; set; }
		/// <summary>
		/// The Require flags are separate columns from the matching Set flags.
		/// </summary>
		public bool RequireSignature { get; set; }
		public bool RequireBarcodeScan { get; set; }
		public bool RequireIDScan { get; set; }
	}
}
