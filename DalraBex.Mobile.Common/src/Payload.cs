/*
 * Bundles every kind of record exchanged in one sync as arrays, plus the single User and
 * UserLocation. It also supplies a zero-filled tally keyed by the same member names.
 */
using System;
using System.Collections.Generic;

using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common {
	public class Payload {
		public bool Available;
		public bool IsMaxSize;
		/// <summary>
		/// Each array starts empty rather than null, so a payload built here can be iterated member
		/// by member without null checks.
		/// </summary>
		public ActivityLog[] ActivityLogs = new ActivityLog[0];
		public Customer[] Customers = new Customer[0];
		public Driver[] Drivers = new Driver[0];
		public ErrorLog[] ErrorLogs = new ErrorLog[0];
		public OrderImage[] Images = new OrderImage[0];
		public Item[] Items = new Item[0];
		public Location[] Locations = new Location[0];
		public Modifier[] Modifiers = new Modifier[0];
		public Order[] Orders = new Order[0];
		public OrderAction[] OrderActions = new OrderAction[0];
		public Guid[] OrdersToDelete = new Guid[0];
		public OrderTransfer[] Transfers = new OrderTransfer[0];
		public PredefinedStatus[] PredefinedStatuses = new PredefinedStatus[0];
		public PriceSet[] PriceSets = new PriceSet[0];
		public Session[] Sessions = new Session[0];
		public StatusChange[] StatusChanges = new StatusChange[0];
		public User User;
		public UserLocation UserLocation;
		public Vehicle[] Vehicles = new Vehicle[0];

		/// <summary>
		/// Default constructor
		/// </summary>
		public Payload() { }

		/// <summary>
		/// Returns a fresh list with one zero count for each of the 19 record members, keyed by the
		/// exact field names. A new member needs its key added here to be counted.
		/// </summary>
		public static SortedList<string, int> ToEmptyCountList() {
			return new SortedList<string, int>() {
				{ "ActivityLogs", 0 },
				{ "Customers", 0 },
				{ "Drivers", 0 },
				{ "ErrorLogs", 0 },
				{ "Images", 0 },
				{ "Items", 0 },
				{ "Locations", 0 },
				{ "Modifiers", 0 },
				{ "OrderActions", 0 },
				{ "Orders", 0 },
				{ "OrdersToDelete", 0 },
				{ "PredefinedStatuses", 0 },
				{ "PriceSets", 0 },
				{ "Sessions", 0 },
				{ "StatusChanges", 0 },
				{ "Transfers", 0 },
				{ "User", 0 },
				{ "UserLocation", 0 },
				{ "Vehicles", 0 }
			};
		}
	}
}
