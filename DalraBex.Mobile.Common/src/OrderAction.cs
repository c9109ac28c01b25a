/*
 * Defines records tied to an order: event arguments that carry an order, action rows whose integer
 * Event holds one of the OrderAction constants, stored order photos and signatures, and transfers
 * between drivers. The entities with a Guid primary key map to SQLite-net tables, and several also
 * carry ClientChanged, Timestamp or SyncVersion columns.
 */
using System;
using SQLite;

namespace DalraBex.Mobile.Common {
	public class OrderEventArgs {
		public Order Order { get; private set; }

		public OrderEventArgs(Order order) => this.Order = order;
	}

	/// <summary>
	/// Names for the OrderAction.Event codes that the accept and reject actions store.
	/// </summary>
	public enum OrderActionType {
		/// <summary>
		/// Each pair of names shares one value. Accepted casts to the same Event code 2 as Assign,
		/// and Rejected to 6 as Unassign, so stored rows cannot tell the aliases apart.
		/// </summary>
		Assign = OrderAction.ASSIGN,
		Accepted = OrderAction.ASSIGN,
		Unassign = OrderAction.UNASSIGN,
		Rejected = OrderAction.UNASSIGN
	}

	public class OrderAction {
		public const int ASSIGN = 2;
		public const int COLLECTED = 3;
		public const int DELIVERED = 4;
		public const int UNASSIGN = 6;

		// Required by SQLite-net
		public OrderAction() {
			// Every instance starts with a fresh random ID, including one built through the other
			// constructors, since both chain here. Callers therefore never assign an ID before
			// inserting.
			this.ID = Guid.NewGuid();
		}

		public OrderAction(Guid inOrderID, int inEvent) : this() {
			this.OrderID = inOrderID;
			this.Event = inEvent;
		}

		/// <summary>
		/// Casts the enum to its integer code, e.g. OrderActionType.Rejected becomes Event 6.
		/// </summary>
		public OrderAction(Guid inOrderID, OrderActionType inEvent) : this(inOrderID, (int)inEvent) { }

		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public Guid OrderID { get; set; }

		public int Event { get; set; }
	}

	public class OrderImage {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public Guid OrderID { get; set; }

		public byte[] Data { get; set; }

		public ImageType ImgType { get; set; }

		public SignatureType SigType { get; set; }

		public int FileSize { get; set; }

		public ImageSource? ImgSource { get; set; }

		public enum ImageSource {
			/// <summary>
			/// Order image added from the order detail screen.
			/// </summary>
			OrderDetail,

			/// <summary>
			/// Order image added from the expanded order information.
			/// </summary>
			MarkAs,
		}

		public enum ImageType {
			Photo,
			Signature
		}

		public enum SignatureType {
			Collection,
			Delivery
		}

		public bool ClientChanged { get; set; }

		public DateTime? Timestamp { get; set; }
	}

	public class OrderTransfer {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public Guid OrderID { get; set; }

		public Guid FromDriverID { get; set; }

		public Guid ToDriverID { get; set; }

		public string Notes { get; set; }

		public string Location { get; set; }

		public DateTime? Timestamp { get; set; }

		public Guid? LastModifiedBy { get; set; }

		public long SyncVersion { get; set; }

		public bool ClientChanged { get; set; }

		public bool Archived { get; set; }
	}
}
