using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// A service modifier of an order (Order.Modifiers). Downloaded only.
	/// </summary>
	public class Modifier {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		[Indexed]
		public Guid OrderID { get; set; }

		public string Name { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }
	}
}
