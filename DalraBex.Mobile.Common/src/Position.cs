/*
 * Stores one timestamped coordinate string recorded for a user as a SQLite row, with ClientChanged
 * starting false.
 */
using System;

using SQLite;

namespace DalraBex.Mobile.Common {
	public class Position {
		private DateTime? _timestamp = null;
		private bool _clientChanged = false;

		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }
		public Guid UserID { get; set; }
		public String Coordinates { get; set; }

		/// <summary>
		/// The accessors pass the nullable value through unchanged, so the property behaves like an
		/// automatic one.
		/// </summary>
		public DateTime? Timestamp {
			get {
				if(_timestamp.HasValue) return _timestamp.Value;
				return null;
			}
			set {
				if(value.HasValue) _timestamp = value.Value;
				else _timestamp = null;
			}
		}

		public bool ClientChanged {
			get { return _clientChanged; }
			set { _clientChanged = value; }
		}
	}
}
