using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;

using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// The app's local SQLite store: one table per entity class (sqlite-net). Orders are read with
	/// Microsoft.Data.Sqlite and ToOrderList; dates are stored as text so both libraries read them.
	/// The store holds the data of one account: login rebuilds it when the account changes.
	/// </summary>
	public class Database {
		/// <summary>
		/// Strokes drawn on the signature pad, per order and signature type, kept in memory so the
		/// pad can show them again.
		/// </summary>
		public static readonly Dictionary<KeyValuePair<Guid, OrderImage.SignatureType>, SignaturePad.Signature> Signatures = new Dictionary<KeyValuePair<Guid, OrderImage.SignatureType>, SignaturePad.Signature>();

		static readonly Type[] Tables = {
			typeof(Order), typeof(StatusChange), typeof(OrderAction), typeof(OrderImage), typeof(OrderTransfer), typeof(UserLocation),
			typeof(Vehicle), typeof(Position), typeof(Session), typeof(PredefinedStatus), typeof(PriceSet), typeof(ErrorLog),
			typeof(ActivityLog), typeof(Customer), typeof(Location), typeof(Driver), typeof(Item), typeof(Modifier)
		};

		/// <summary>
		/// Orders the lists show: not archived, Dispatched or AssignedInRoute.
		/// </summary>
		const string Active = "Archived = 0 AND Status IN (1, 2)";

		/// <summary>
		/// Matches an ID against a JSON array of IDs given as a parameter.
		/// </summary>
		const string InIds = " IN (SELECT value FROM json_each(?))";

		readonly SQLiteAsyncConnection _Connection;
		readonly string _ConnectionString;

		public Database() {
			string path = DependencyService.Get<IFileService>().GetLocalFilePath(Globals.DbName);
			_Connection = new SQLiteAsyncConnection(path, storeDateTimeAsTicks: false);
			_ConnectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
		}

		#region Tables

		/// <summary>
		/// Drops every table and creates it again (another account, or "Rebuild Data File").
		/// </summary>
		public async Task RebuildAsync() {
			foreach (var table in Tables)
				await _Connection.ExecuteAsync($"DROP TABLE IF EXISTS \"{table.Name}\"");
			Signatures.Clear();
			await RepairAsync();
		}

		/// <summary>
		/// Creates missing tables and adds missing columns; stored rows stay.
		/// </summary>
		public Task RepairAsync() => _Connection.CreateTablesAsync(CreateFlags.None, Tables);

		#endregion

		#region Generic

		public Task<int> InsertOrReplaceAsync(object item) => _Connection.InsertOrReplaceAsync(item);

		public Task<int> InsertOrReplaceAllAsync(System.Collections.IEnumerable items) => _Connection.InsertAllAsync(items, "OR REPLACE");

		public Task<int> InsertAsync(object item) => _Connection.InsertAsync(item);

		public Task<int> DeleteAsync(object item) => _Connection.DeleteAsync(item);

		#endregion

		#region Orders

		public Task<List<Order>> GetOrdersAsync(DataSource.OrderContext context) => GetOrdersAsync(context, -1);

		/// <summary>
		/// Orders of a list context changed since a sync version: newer on the server, or changed
		/// here. Unassigned = no driver; any other context = assigned to the user; AssignedStop
		/// splits them into stops.
		/// </summary>
		public async Task<List<Order>> GetOrdersAsync(DataSource.OrderContext context, long sinceSyncVersion) {
			var driverId = context == DataSource.OrderContext.Unassigned ? Guid.Empty : App.User?.ID ?? Guid.Empty;
			var orders = await QueryOrdersAsync(Active + " AND CurrentAssignedDriverID = ?1 AND (SyncVersion > ?2 OR ClientChanged = 1)", driverId, sinceSyncVersion);
			if (context == DataSource.OrderContext.AssignedStop)
				orders.SplitOrdersIntoStops();
			return orders;
		}

		public Task<List<Order>> GetOrdersAsync(IEnumerable<Guid> ids) => QueryOrdersAsync("ID IN (SELECT value FROM json_each(?1))", Json(ids));

		/// <summary>
		/// The store holds one company's data, so companyId selects nothing more.
		/// </summary>
		public Task<List<Order>> GetOrdersAsync(string companyId, IEnumerable<Guid> ids) => GetOrdersAsync(ids);

		/// <summary>
		/// The rows of a shown list that no longer belong to its context (gone, finished,
		/// reassigned, or a stop that no longer exists).
		/// </summary>
		public async Task<List<Order>> GetInvalidOrdersAsync(DataSource.OrderContext context, DataSource current) {
			var valid = await GetOrdersAsync(context);
			List<Order> shown;
			lock (current)
				shown = current.ToList();
			return shown.Where(o => !valid.Contains(o)).ToList();
		}

		public async Task<Order> GetOrderAsync(Guid id) => (await QueryOrdersAsync("ID = ?1", id)).FirstOrDefault();

		public Order GetOrder(Guid id) => QueryOrders("ID = ?1", id).FirstOrDefault();

		public Task UpdateOrderAsync(Order order) => _Connection.UpdateAsync(order);

		/// <summary>
		/// Active orders whose tracking, PO, reference or incoming/outgoing tracking number contains
		/// the text.
		/// </summary>
		public Task<List<Order>> SearchOrders(string text) => QueryOrdersAsync($"{Active} AND ({Order.GetSQLSearchClause(text ?? string.Empty)})");

		public Task<string> GetTrackingNumberAsync(Guid orderId) => _Connection.ExecuteScalarAsync<string>("SELECT TrackingNumber FROM \"Order\" WHERE ID = ?", orderId);

		public Task<int> GetUnreadOrdersCountAsync() => _Connection.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM \"Order\" WHERE {Active} AND Viewed = 0 AND CurrentAssignedDriverID = ?", App.User?.ID ?? Guid.Empty);

		/// <summary>
		/// The user's orders still to be collected at a location, soonest first.
		/// </summary>
		public Task<IEnumerable<Guid>> GetUpcomingCollectionsAsync(Guid locationId, string searchQuery) => GetUpcomingAsync("Status = 1 AND CollectionLocationID = ?2", "TimeReadyBy", locationId, searchQuery);

		/// <summary>
		/// The user's orders still to be delivered at a location, soonest first.
		/// </summary>
		public Task<IEnumerable<Guid>> GetUpcomingDeliveriesAsync(Guid locationId, string searchQuery) => GetUpcomingAsync("DeliveryLocationID = ?2", "TimeDueBy", locationId, searchQuery);

		/// <summary>
		/// Both of the above, for a location that is a collection and a delivery stop.
		/// </summary>
		public Task<IEnumerable<Guid>> GetUpcomingOrdersAsync(Guid locationId, string searchQuery) => GetUpcomingAsync("((Status = 1 AND CollectionLocationID = ?2) OR DeliveryLocationID = ?2)", "TimeDueBy", locationId, searchQuery);

		async Task<IEnumerable<Guid>> GetUpcomingAsync(string where, string orderBy, Guid locationId, string searchQuery) {
			string search = string.IsNullOrWhiteSpace(searchQuery) ? string.Empty : $" AND ({Order.GetSQLSearchClause(searchQuery.Trim())})";
			var orders = await QueryOrdersAsync($"{Active} AND CurrentAssignedDriverID = ?1 AND {where}{search} ORDER BY {orderBy}", App.User?.ID ?? Guid.Empty, locationId);
			return orders.Select(o => o.ID);
		}

		/// <summary>
		/// Stop timer start of an order's collection or delivery stop (StopTimeStart for None).
		/// </summary>
		public async Task<DateTime?> GetDurationStartAsync(Guid orderId, Order.RouteStopType stopType) {
			var order = await GetOrderAsync(orderId);
			return stopType == Order.RouteStopType.Collection ? order?.CollectionDurationStart : stopType == Order.RouteStopType.Delivery ? order?.DeliveryDurationStart : order?.StopTimeStart;
		}

		public async Task<DateTime?> GetDurationEndAsync(Guid orderId, Order.RouteStopType stopType) {
			var order = await GetOrderAsync(orderId);
			return stopType == Order.RouteStopType.Collection ? order?.CollectionDurationEnd : stopType == Order.RouteStopType.Delivery ? order?.DeliveryDurationEnd : order?.StopTimeEnd;
		}

		Task<List<Order>> QueryOrdersAsync(string where, params object[] args) => Task.Run(() => QueryOrders(where, args));

		/// <summary>
		/// Orders matching a WHERE clause whose parameters are named ?1, ?2, ... in args order.
		/// </summary>
		List<Order> QueryOrders(string where, params object[] args) {
			using (var connection = new SqliteConnection(_ConnectionString)) {
				connection.Open();
				using (var command = connection.CreateCommand()) {
					command.CommandText = "SELECT * FROM \"Order\" WHERE " + where;
					for (int i = 0; i < args.Length; i++)
						command.Parameters.AddWithValue("?" + (i + 1), args[i] is Guid id ? id.ToString() : args[i]);
					using (var reader = command.ExecuteReader())
						return reader.ToOrderList();
				}
			}
		}

		#endregion

		#region Lookups backing Order's lazy properties

		public PriceSet GetPriceSet(Guid? id) => Find<PriceSet>(id);

		public Customer GetCustomer(Guid? id) => Find<Customer>(id);

		public Location GetLocation(Guid? id) => Find<Location>(id);

		public Modifier[] GetOrderModifiers(Guid orderId) => Locked(c => c.Query<Modifier>("SELECT * FROM Modifier WHERE OrderID = ? AND Archived = 0", orderId).ToArray());

		public Item[] GetOrderItems(Guid orderId) => Locked(c => c.Query<Item>("SELECT * FROM Item WHERE OrderID = ? AND Archived = 0", orderId).ToArray());

		T Find<T>(Guid? id) where T : new() => id.HasValue ? Locked(c => c.Find<T>(id.Value)) : default;

		/// <summary>
		/// Runs a synchronous query on the shared connection, under its lock.
		/// </summary>
		T Locked<T>(Func<SQLiteConnection, T> query) {
			var connection = _Connection.GetConnection();
			using (connection.Lock())
				return query(connection);
		}

		#endregion

		#region Statuses, images, drivers, vehicles, sessions

		/// <summary>
		/// Labels, not archived, for an order status (PredefinedStatus.Level).
		/// </summary>
		public List<PredefinedStatus> GetPredefinedStatuses(int status) => Locked(c => c.Query<PredefinedStatus>(PredefinedStatusesSql, status));

		public Task<List<PredefinedStatus>> GetPredefinedStatusesAsync(int status) => _Connection.QueryAsync<PredefinedStatus>(PredefinedStatusesSql, status);

		const string PredefinedStatusesSql = "SELECT * FROM PredefinedStatus WHERE Level = ? AND Archived = 0 ORDER BY Name";

		public Task<OrderImage> GetImageAsync(Guid orderId, OrderImage.ImageType imageType, OrderImage.SignatureType signatureType)
			=> _Connection.FindWithQueryAsync<OrderImage>("SELECT * FROM OrderImage WHERE OrderID = ? AND ImgType = ? AND SigType = ? ORDER BY Timestamp DESC", orderId, imageType, signatureType);

		/// <summary>
		/// The photo taken for a Mark As page and not yet submitted with it.
		/// </summary>
		public Task<OrderImage> GetImageForMarkAsAsync(Guid orderId, OrderImage.SignatureType signatureType)
			=> _Connection.FindWithQueryAsync<OrderImage>("SELECT * FROM OrderImage WHERE OrderID = ? AND ImgType = ? AND ImgSource = ? AND SigType = ? ORDER BY Timestamp DESC",
				orderId, OrderImage.ImageType.Photo, OrderImage.ImageSource.MarkAs, signatureType);

		/// <summary>
		/// The photos and signatures of an order's stop, to be sent when the stop is marked.
		/// </summary>
		public Task<List<OrderImage>> GetImagesForTransactionUpdateAsync(Guid orderId, OrderImage.SignatureType signatureType)
			=> _Connection.QueryAsync<OrderImage>("SELECT * FROM OrderImage WHERE OrderID = ? AND SigType = ?", orderId, signatureType);

		public Task InsertOrReplaceOrderImageAsync(OrderImage image) => _Connection.InsertOrReplaceAsync(image);

		public Task DeleteSignaturesFromOrders(IEnumerable<Guid> orderIds, OrderImage.SignatureType signatureType)
			=> _Connection.ExecuteAsync("DELETE FROM OrderImage WHERE ImgType = ? AND SigType = ? AND OrderID" + InIds, OrderImage.ImageType.Signature, signatureType, Json(orderIds));

		public async Task<bool> AnyOrdersHaveAttachmentsAsync(IEnumerable<Guid> orderIds, OrderImage.SignatureType signatureType)
			=> await CountImagedOrdersAsync(orderIds, OrderImage.ImageType.Photo, signatureType) > 0;

		public async Task<bool> AllOrdersHaveSignaturesAsync(IEnumerable<Guid> orderIds, OrderImage.SignatureType signatureType)
			=> await CountImagedOrdersAsync(orderIds, OrderImage.ImageType.Signature, signatureType) == orderIds.Distinct().Count();

		Task<int> CountImagedOrdersAsync(IEnumerable<Guid> orderIds, OrderImage.ImageType imageType, OrderImage.SignatureType signatureType)
			=> _Connection.ExecuteScalarAsync<int>("SELECT COUNT(DISTINCT OrderID) FROM OrderImage WHERE ImgType = ? AND SigType = ? AND OrderID" + InIds, imageType, signatureType, Json(orderIds));

		/// <summary>
		/// Other drivers of the company, not archived, by name.
		/// </summary>
		public Task<List<Driver>> GetActiveDriversAsync()
			=> _Connection.QueryAsync<Driver>("SELECT * FROM Driver WHERE Archived = 0 AND ID <> ? ORDER BY LastName, FirstName", App.User?.ID ?? Guid.Empty);

		public Task<List<Vehicle>> GetActiveVehiclesAsync() => _Connection.QueryAsync<Vehicle>("SELECT * FROM Vehicle WHERE Archived = 0 ORDER BY FleetID");

		public async Task<Vehicle> GetVehicleAsync(Guid? id) => id.HasValue ? await _Connection.FindAsync<Vehicle>(id.Value) : null;

		/// <summary>
		/// The one row recording where the driver last was (its ID is reused).
		/// </summary>
		public Task<UserLocation> GetUserLocation() => _Connection.FindWithQueryAsync<UserLocation>("SELECT * FROM UserLocation");

		/// <summary>
		/// The user's open session, or a new unsaved one.
		/// </summary>
		public async Task<Session> GetCurrentSessionAsync()
			=> await _Connection.FindWithQueryAsync<Session>("SELECT * FROM Session WHERE UserID = ? AND LogOutTime IS NULL AND IFNULL(Archived, 0) = 0 ORDER BY LogInTime DESC", App.User?.ID ?? Guid.Empty)
				?? new Session { ID = Guid.NewGuid() };

		#endregion

		#region Sync

		/// <summary>
		/// What to upload: the rows marked ClientChanged, and all OrderActions and logs (they are
		/// only ever made here).
		/// </summary>
		public async Task<Payload> GetChangesAsync() => new Payload {
			Orders = (await QueryOrdersAsync("ClientChanged = 1")).ToArray(),
			StatusChanges = await GetChangedAsync<StatusChange>(),
			Images = await GetChangedAsync<OrderImage>(),
			Transfers = await GetChangedAsync<OrderTransfer>(),
			Sessions = await GetChangedAsync<Session>(),
			Vehicles = await GetChangedAsync<Vehicle>(),
			UserLocation = (await GetChangedAsync<UserLocation>()).FirstOrDefault(),
			OrderActions = (await _Connection.Table<OrderAction>().ToListAsync()).ToArray(),
			ErrorLogs = (await _Connection.Table<ErrorLog>().ToListAsync()).ToArray(),
			ActivityLogs = (await _Connection.Table<ActivityLog>().ToListAsync()).ToArray()
		};

		async Task<T[]> GetChangedAsync<T>() where T : new() => (await _Connection.QueryAsync<T>($"SELECT * FROM \"{typeof(T).Name}\" WHERE ClientChanged = 1")).ToArray();

		/// <summary>
		/// After an upload: clears ClientChanged on the rows sent, and deletes the sent
		/// OrderActions and logs.
		/// </summary>
		public Task ClearChangesAsync(Payload sent) => _Connection.RunInTransactionAsync(db => {
			foreach (Array rows in new Array[] { sent.Orders, sent.StatusChanges, sent.Images, sent.Transfers, sent.Sessions, sent.Vehicles, sent.UserLocation != null ? new[] { sent.UserLocation } : new UserLocation[0] }) {
				var map = db.GetMapping(rows.GetType().GetElementType());
				// A row changed again while it was being sent stays marked, so that change is sent next time.
				foreach (var row in rows.Cast<object>())
					if (JsonConvert.SerializeObject(db.FindWithQuery(map, $"SELECT * FROM \"{map.TableName}\" WHERE ID = ?", Id(row))) == JsonConvert.SerializeObject(row))
						db.Execute($"UPDATE \"{map.TableName}\" SET ClientChanged = 0 WHERE ID = ?", Id(row));
			}
			foreach (Array rows in new Array[] { sent.OrderActions, sent.ErrorLogs, sent.ActivityLogs })
				db.Execute($"DELETE FROM \"{rows.GetType().GetElementType().Name}\" WHERE ID" + InIds, Json(rows));
		});

		/// <summary>
		/// The highest SyncVersion held in any table.
		/// </summary>
		public Task<long> GetSyncVersionAsync() {
			var tables = Tables.Where(t => t.GetProperty(nameof(Order.SyncVersion)) != null).Select(t => $"SELECT MAX(SyncVersion) AS v FROM \"{t.Name}\"");
			return _Connection.ExecuteScalarAsync<long>($"SELECT IFNULL(MAX(v), 0) FROM ({string.Join(" UNION ALL ", tables)})");
		}

		/// <summary>
		/// Stores a downloaded payload, as not ClientChanged. A row still ClientChanged here is kept
		/// (its upload is pending); orders keep their local-only columns; OrdersToDelete go with
		/// their items and modifiers.
		/// </summary>
		public async Task WriteAsync(Payload payload) {
			var orders = payload.Orders ?? new Order[0];
			var local = (await GetOrdersAsync(orders.Select(o => o.ID))).ToDictionary(o => o.ID);
			foreach (var order in orders) {
				if (local.TryGetValue(order.ID, out Order old)) {
					order.CollectionDurationStart = old.CollectionDurationStart;
					order.CollectionDurationEnd = old.CollectionDurationEnd;
					order.DeliveryDurationStart = old.DeliveryDurationStart;
					order.DeliveryDurationEnd = old.DeliveryDurationEnd;
					order.DateViewed = old.DateViewed;
				}
			}

			foreach (Array rows in new Array[] { orders, payload.Customers, payload.Drivers, payload.Images, payload.Items, payload.Locations, payload.Modifiers,
				payload.Transfers, payload.PredefinedStatuses, payload.PriceSets, payload.Sessions, payload.StatusChanges, payload.Vehicles,
				payload.UserLocation != null ? new[] { payload.UserLocation } : null }) {
				if (!(rows?.Length > 0))
					continue;
				var type = rows.GetType().GetElementType();
				var clientChanged = type.GetProperty(nameof(Order.ClientChanged));
				// One transaction, so a row the app changes meanwhile is either kept or written after.
				await _Connection.RunInTransactionAsync(db => {
					var kept = clientChanged == null
						? new List<string>()
						: db.QueryScalars<string>($"SELECT ID FROM \"{type.Name}\" WHERE ClientChanged = 1");
					var written = rows.Cast<object>().Where(r => !kept.Contains(Id(r).ToString())).ToList();
					written.ForEach(r => clientChanged?.SetValue(r, false));
					db.InsertAll(written, "OR REPLACE", false);
				});
			}

			if (payload.OrdersToDelete?.Length > 0) {
				string ids = Json(payload.OrdersToDelete);
				await _Connection.ExecuteAsync("DELETE FROM \"Order\" WHERE ClientChanged = 0 AND ID" + InIds, ids);
				await _Connection.ExecuteAsync("DELETE FROM Item WHERE OrderID" + InIds, ids);
				await _Connection.ExecuteAsync("DELETE FROM Modifier WHERE OrderID" + InIds, ids);
			}
		}

		public Task<List<Position>> GetPositionsAsync() => _Connection.Table<Position>().ToListAsync();

		public Task DeletePositionsAsync(IEnumerable<Position> positions) => _Connection.ExecuteAsync("DELETE FROM Position WHERE ID" + InIds, Json(positions.ToArray()));

		#endregion

		/// <summary>
		/// IDs as a JSON array, for json_each. Takes Guids or entity rows (their ID).
		/// </summary>
		static string Json(System.Collections.IEnumerable items) => JsonConvert.SerializeObject(items.Cast<object>().Select(i => i is Guid ? i : Id(i)));

		static object Id(object row) => row.GetType().GetProperty(nameof(Order.ID)).GetValue(row);
	}
}
