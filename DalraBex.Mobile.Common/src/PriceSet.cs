/*
 * Maps a named price set with an urgency label to a SQLite table, declaring both string columns
 * with a maximum length of 50.
 */
using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	public class PriceSet {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		[MaxLength(50)]
		public string Name { get; set; }

		[MaxLength(50)]
		public string Urgency { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }
	}
}
