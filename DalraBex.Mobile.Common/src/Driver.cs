using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// A driver of the company, offered as a transfer target while not archived. Downloaded only.
	/// </summary>
	public class Driver {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public string FirstName { get; set; }

		public string LastName { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }
	}
}
