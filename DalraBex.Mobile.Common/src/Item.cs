using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// A line item of an order (Order.Items). Downloaded only.
	/// </summary>
	public class Item {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		[Indexed]
		public Guid OrderID { get; set; }

		public string Description { get; set; }

		public string TrackingNumber { get; set; }

		public string Comments { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }
	}
}
