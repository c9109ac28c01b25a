using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	public class PredefinedStatus {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public string Name { get; set; }

		/// <summary>
		/// Decimal allows ordering levels between whole numbers, for example 1.5 between 1 and 2.
		/// </summary>
		public decimal Level { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }
	}
}
