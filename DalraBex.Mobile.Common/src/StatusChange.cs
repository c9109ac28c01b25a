/*
 * Logs one status change on an order as a SQLite row, pairing the base Status value with optional
 * text, status ID and timestamp.
 */
using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	public class StatusChange {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public Guid OrderID { get; set; }

		public Order.StatusBase Status { get; set; }

		public string StatusText { get; set; }

		public Guid? StatusID { get; set; }

		public DateTime? Timestamp { get; set; }

		public Guid? LastModifiedBy { get; set; }

		public long SyncVersion { get; set; }

		public bool ClientChanged { get; set; }

		public bool Archived { get; set; }
	}
}
