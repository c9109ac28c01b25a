using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// The customer an order is billed to (Order.CustomerID). Downloaded only.
	/// </summary>
	public class Customer {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public string Name { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }
	}
}
