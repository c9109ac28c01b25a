// Stand-in for the company's servers (not to be had here): the customer directory's authenticate call under /directory/
// and the company API under /api/ (reference/server-contract.md), with the data of one company seeded from seed.json and
// kept in memory. GET /state, POST /state/{table} and DELETE /state/{table}/{id} are this replacement's own inspection and dispatcher endpoints, for tests.
// Start: dotnet run --project stubs/Server [-- --port 5080] [--seed file]; port 0 picks a free port. The first line on
// stdout is "listening http://127.0.0.1:<port>/".
using System.Net;
using System.Security.Cryptography;
using System.Text;

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// No file watching: the server reads its settings and seed once.
Environment.SetEnvironmentVariable("DOTNET_hostBuilder__reloadConfigOnChange", "false");
var builder = WebApplication.CreateBuilder(args);
// Logs go to stderr, so that stdout starts with the address.
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, builder.Configuration.GetValue("port", 5080)));
var store = new Store(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
var app = builder.Build();

// An outage a test sets (POST /state/outage/{status}, 0 ends it): the company API answers that status.
int outage = 0;

// The app sends fixed keys: YOUR_DIRECTORY_API_KEY to the directory, YOUR_API_KEY to the company API.
app.Use(async (c, next) => {
	string key = c.Request.Path.StartsWithSegments("/api") ? "YOUR_API_KEY" : c.Request.Path.StartsWithSegments("/directory") ? "YOUR_DIRECTORY_API_KEY" : null;
	if (key != null && c.Request.Headers.Authorization != key)
		c.Response.StatusCode = 401;
	else if (outage != 0 && c.Request.Path.StartsWithSegments("/api"))
		c.Response.StatusCode = outage;
	else
		await next();
});

app.MapGet("/directory/authenticate", (HttpContext c) => {
	var q = c.Request.Query;
	lock (store)
		return Json(store.Authenticate(q["companyid"], q["username"], q["userpass"], ApiBase(c)));
});

app.MapGet("/api/canAlterOrderDriver/{orderId}/{userId}", (string orderId, string userId)
	=> ForUser(userId, u => store.CanAlter(store.Find("Orders", Store.G(orderId)), u)));

app.MapPost("/api/orderviewed", (HttpContext c) => ForUser(c.Request.Query["userID"], u => store.MarkViewed(Store.G(c.Request.Query["orderID"]), u)));

app.MapPost("/api/availability", async (HttpContext c) => {
	var body = (JObject)await Body(c);
	return ForUser(body["UserID"], u => store.SetAvailability(body, u));
});

app.MapPost("/api/supportRequest", async (HttpContext c) => {
	var body = (JObject)await Body(c);
	return ForUser(body["UserID"], u => store.Add("SupportRequests", body));
});

app.MapGet("/api/payloadDownload", (HttpContext c) => {
	var q = c.Request.Query;
	long.TryParse(q["syncVersion"], out long version);
	int max = int.TryParse(q["maxRecords"], out int m) && m > 0 ? m : 1000;
	return ForUser(q["userID"], u => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(store.Download(u, version, max, ApiBase(c))))));
});

app.MapPost("/api/payloadUpload", async (HttpContext c) => {
	var payload = Store.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)await Body(c))));
	return ForUser(c.Request.Query["userID"], u => store.Upload((JObject)payload, u));
});

app.MapPost("/api/positions", async (HttpContext c) => {
	var body = await Body(c);
	return ForUser(c.Request.Query["userID"], u => body.Select(p => store.Put("Positions", (JObject)p)).Count());
});

app.MapGet("/state", () => {
	lock (store)
		return Json(store.State());
});

app.MapPost("/state/{table}", async (HttpContext c, string table) => {
	var body = (JObject)await Body(c);
	lock (store)
		return Json(store.Change(table, body));
});

app.MapPost("/state/outage/{status:int}", (int status) => Results.Ok(outage = status));

app.MapDelete("/state/{table}/{id}", (string table, string id) => {
	lock (store)
		return Json(store.Remove(table, Store.G(id)));
});

await app.StartAsync();
Console.WriteLine($"listening {app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().TrimEnd('/')}/");
await app.WaitForShutdownAsync();

IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value), "application/json");

// The company API's base, as the authenticate answer gives it to the app (with its trailing slash).
string ApiBase(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}/api/";

async Task<JToken> Body(HttpContext c) => Store.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync());

// An unknown user gets 401, which signs the app out.
IResult ForUser(object userId, Func<JObject, object> answer) {
	lock (store) {
		var user = store.Find("Users", Store.G(userId?.ToString()));
		return user == null ? Results.Unauthorized() : Json(answer(user));
	}
}

/// <summary>
/// The company's data in memory: tables of JSON rows named as the app's JSON. Every change gives the changed rows the
/// next Version as their SyncVersion; an order's items and modifiers share its SyncVersion, and images take the one of
/// the order change they came with, so they travel with the order.
/// </summary>
class Store {
	static readonly JsonSerializerSettings Settings = new() { DateTimeZoneHandling = DateTimeZoneHandling.Utc };

	static readonly string[] Seeded = { "Users", "Customers", "Locations", "PriceSets", "PredefinedStatuses", "Vehicles", "Orders", "Items", "Modifiers" };

	static readonly string[] Received = { "StatusChanges", "Transfers", "Images", "Sessions", "UserLocations", "OrderActions", "Positions", "Availability", "SupportRequests", "ErrorLogs", "ActivityLogs" };

	/// <summary>
	/// Order fields the assigned driver sets (mark collected/delivered, COD, viewed); with EnableOrderEditing also EditFields.
	/// </summary>
	static readonly string[] DriverFields = { "Viewed", "WhenCollected", "CollectedByDriverID", "CollectedFrom", "DriverCoordinatesOnCollection", "WhenDelivered",
		"DeliveredByDriverID", "DeliveredTo", "DriverCoordinatesOnDelivery", "StatusID", "CODPaymentMethod" };

	static readonly string[] EditFields = { "RequestedBy", "Quantity", "Weight", "Height", "Width", "Depth", "Description", "ReferenceNumber", "PurchaseOrderNumber",
		"IncomingTrackingNumber", "OutgoingTrackingNumber", "Comments", "StatusDescription", "HasPicture", "HasSignature", "HasID", "HasContainer", "HasGPS",
		"StatusPhotoTakenOn", "StatusSignedBy", "StatusIDCheckedBy", "StatusEmptyContainerPackages", "StatusFullContainerPackages", "StatusGPSLatitude",
		"StatusGPSLongitude", "StatusScannedFirstName", "StatusScannedLastName", "StatusScannedDateOfBirth", "StatusScannedAddress" };

	readonly Dictionary<string, List<JObject>> _Tables = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Orders each user's device holds (sent and not yet deleted), for OrdersToDelete.
	/// </summary>
	readonly HashSet<(Guid User, Guid Order)> _Held = new();

	/// <summary>
	/// Each order row as last sent to each user, so that an upload applies only the edit fields the driver changed.
	/// </summary>
	readonly Dictionary<(Guid User, Guid Order), JObject> _Sent = new();

	long _Version;

	/// <summary>
	/// Loads the seed; order dates move by whole days so that SeedDay becomes today (UTC).
	/// </summary>
	public Store(string file) {
		var seed = (JObject)Parse(File.ReadAllText(file));
		foreach (string table in Seeded.Concat(Received))
			_Tables[table] = seed[table]?.Children<JObject>().ToList() ?? new();
		var shift = DateTime.UtcNow.Date - ((DateTime)seed["SeedDay"]).Date;
		foreach (var date in _Tables["Orders"].SelectMany(o => o.Properties()).Select(p => p.Value).OfType<JValue>().Where(v => v.Type == JTokenType.Date))
			date.Value = ((DateTime)date.Value).Add(shift);
		foreach (var row in Seeded.Take(6).SelectMany(t => _Tables[t]))
			row["SyncVersion"] = ++_Version;
		_Tables["Orders"].ForEach(Bump);
	}

	public static JToken Parse(string json) => JsonConvert.DeserializeObject<JToken>(json, Settings);

	public static Guid G(JToken value) => value != null && Guid.TryParse(value.ToString(), out Guid id) ? id : Guid.Empty;

	public static Guid G(string value) => Guid.TryParse(value, out Guid id) ? id : Guid.Empty;

	static bool Flag(JObject row, string name) => (bool?)row?[name] ?? false;

	static int Status(JObject order) => (int?)order["Status"] ?? 0;

	static Guid Driver(JObject order) => G(order["CurrentAssignedDriverID"]);

	static long V(JObject row) => (long?)row["SyncVersion"] ?? 0;

	static bool Active(JObject order) => !Flag(order, "Archived") && Status(order) is 1 or 2;

	public JObject Find(string table, Guid id) => _Tables[table].FirstOrDefault(r => G(r["ID"]) == id);

	IEnumerable<JObject> Rows(string table, Guid orderId) => _Tables[table].Where(r => G(r["OrderID"]) == orderId);

	/// <summary>
	/// Stores a row, replacing the one with its ID; with version, gives it the next SyncVersion.
	/// </summary>
	public JObject Put(string table, JObject row, bool version = false) {
		row["ClientChanged"] = false;
		if (version)
			row["SyncVersion"] = ++_Version;
		_Tables[table].RemoveAll(r => G(r["ID"]) == G(row["ID"]));
		_Tables[table].Add(row);
		return row;
	}

	public JObject Add(string table, JObject row) {
		_Tables[table].Add(row);
		return row;
	}

	/// <summary>
	/// A dispatcher's removal (DELETE /state/{table}/{id}), e.g. of a user's account: whether the row was there.
	/// </summary>
	public bool Remove(string table, Guid id) => _Tables[table].RemoveAll(r => G(r["ID"]) == id) > 0;

	void Bump(JObject order) {
		order["SyncVersion"] = ++_Version;
		foreach (var row in Rows("Items", G(order["ID"])).Concat(Rows("Modifiers", G(order["ID"]))))
			row["SyncVersion"] = _Version;
	}

	void BumpUser(JObject user) => user["SyncVersion"] = ++_Version;

	/// <summary>
	/// The user as the directory and the download give it: no password, BaseUrl = this server's company API.
	/// </summary>
	static JObject UserJson(JObject user, string apiBase) {
		var json = (JObject)user.DeepClone();
		json["Password"] = null;
		json["BaseUrl"] = apiBase;
		return json;
	}

	/// <summary>
	/// The user of the company with this user name, when userpass is Base64(HMAC-SHA256(key "&lt;HMAC_KEY&gt;", password)) of
	/// the user's password; else null.
	/// </summary>
	public JObject Authenticate(string company, string username, string userpass, string apiBase) {
		var user = _Tables["Users"].FirstOrDefault(u => string.Equals((string)u["CompanyID"], company?.Trim(), StringComparison.OrdinalIgnoreCase)
			&& string.Equals((string)u["Username"], username, StringComparison.OrdinalIgnoreCase));
		if (user == null)
			return null;
		using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("<HMAC_KEY>"));
		return userpass == Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes((string)user["Password"] ?? string.Empty))) ? UserJson(user, apiBase) : null;
	}

	/// <summary>
	/// My orders: assigned to me, Dispatched or AssignedInRoute, not archived. Unassigned ones likewise, with AllowUnassignedOrders.
	/// </summary>
	static bool Visible(JObject order, JObject user) => Active(order) && (Driver(order) == G(user["ID"]) || Driver(order) == Guid.Empty && Flag(user, "AllowUnassignedOrders"));

	/// <summary>
	/// May the user change this order's driver or status now: it is active and unassigned or the user's.
	/// </summary>
	public bool CanAlter(JObject order, JObject user) => order != null && Active(order) && (Driver(order) == Guid.Empty || Driver(order) == G(user["ID"]));

	static bool Mine(JObject order, JObject user) => order != null && Active(order) && Driver(order) == G(user["ID"]);

	public bool MarkViewed(Guid orderId, JObject user) {
		var order = Find("Orders", orderId);
		if (order == null || Flag(order, "Archived") || Driver(order) != G(user["ID"]))
			return false;
		order["Viewed"] = true;
		Bump(order);
		return true;
	}

	public JObject SetAvailability(JObject availability, JObject user) {
		user["IsAvailable"] = availability["IsAvailable"];
		user["AvailabilityStatus"] = availability["CurrentStatus"];
		user["NextAvailabilityChange"] = availability["NextAvailabilityChange"];
		BumpUser(user);
		return Add("Availability", availability);
	}

	/// <summary>
	/// Accept (to me: Dispatched and unassigned), reject (to nobody: Dispatched and mine) or transfer (mine, to another driver
	/// with mobile access, with AllowTransfer). Returns whether the driver changed.
	/// </summary>
	bool Assign(JObject order, JObject user, Guid to) {
		Guid me = G(user["ID"]);
		if (order == null || !Active(order) || Driver(order) == to)
			return false;
		bool allowed = to == me ? Driver(order) == Guid.Empty && Status(order) == 1
			: to == Guid.Empty ? Driver(order) == me && Status(order) == 1
			: Driver(order) == me && Flag(user, "AllowTransfer") && Flag(Find("Users", to), "AllowMobileAccess");
		if (allowed) {
			order["CurrentAssignedDriverID"] = to.ToString();
			order["LastModifiedBy"] = me.ToString();
			if (to != me)
				order["Viewed"] = false;
		}
		return allowed;
	}

	/// <summary>
	/// Collected (to AssignedInRoute) or delivered (to Delivered), forward only, by the assigned driver.
	/// </summary>
	void Advance(JObject order, JObject user, int status) {
		if (Mine(order, user) && status > Status(order) && status <= 3) {
			order["Status"] = status;
			order["LastModifiedBy"] = user["ID"];
		}
	}

	/// <summary>
	/// Applies an upload under the rules: the driver changes come from OrderActions 2 (accept) and 6 (reject) and from
	/// OrderTransfers, never from the order rows; rows then bring the driver's fields, the status, and with
	/// EnableOrderEditing the edit fields that differ from what this user was last sent (the driver's own edits);
	/// OrderActions 3 and 4 collect and deliver orders whose row was not sent. Every order touched goes back with a new SyncVersion.
	/// </summary>
	public bool Upload(JObject payload, JObject user) {
		Guid me = G(user["ID"]);
		var touched = new HashSet<JObject>();
		JObject Touch(JToken id) {
			var order = Find("Orders", G(id));
			if (order != null)
				touched.Add(order);
			return order;
		}
		JObject[] Array(string name) => payload[name]?.Children<JObject>().ToArray() ?? new JObject[0];

		var actions = Array("OrderActions");
		foreach (var action in actions.Where(a => (int?)a["Event"] is 2 or 6))
			Assign(Touch(action["OrderID"]), user, (int)action["Event"] == 2 ? me : Guid.Empty);
		foreach (var transfer in Array("Transfers")) {
			Put("Transfers", transfer, true);
			if (G(transfer["FromDriverID"]) == me)
				Assign(Touch(transfer["OrderID"]), user, G(transfer["ToDriverID"]));
		}
		foreach (var row in Array("Orders")) {
			var order = Touch(row["ID"]);
			if (!Mine(order, user))
				continue;
			foreach (string field in DriverFields)
				if (row.TryGetValue(field, out var value))
					order[field] = value;
			if (Flag(user, "EnableOrderEditing")) {
				_Sent.TryGetValue((me, G(order["ID"])), out var sent);
				foreach (string field in EditFields)
					if (row.TryGetValue(field, out var value) && !JToken.DeepEquals(value, sent?[field] ?? JValue.CreateNull()))
						order[field] = value;
			}
			order["LastModifiedBy"] = me.ToString();
			Advance(order, user, Status(row));
		}
		foreach (var action in actions.Where(a => (int?)a["Event"] is 3 or 4))
			Advance(Touch(action["OrderID"]), user, (int)action["Event"] - 1);
		foreach (var action in actions)
			Add("OrderActions", action);

		foreach (var change in Array("StatusChanges"))
			Put("StatusChanges", change, true);
		var images = Array("Images");
		foreach (var image in images) {
			Put("Images", image);
			Touch(image["OrderID"]);
		}
		foreach (var order in touched)
			Bump(order);
		foreach (var image in images)
			image["SyncVersion"] = V(Find("Orders", G(image["OrderID"])) ?? new JObject());

		bool userChanged = false;
		foreach (var session in Array("Sessions")) {
			Put("Sessions", session, true);
			if (G(session["VehicleID"]) != Guid.Empty && session["LogOutTime"]?.Type is null or JTokenType.Null && G(user["DriverLastVehicle"]) != G(session["VehicleID"])) {
				user["DriverLastVehicle"] = session["VehicleID"];
				userChanged = true;
			}
		}
		foreach (var row in Array("Vehicles")) {
			var vehicle = Find("Vehicles", G(row["ID"]));
			if (vehicle == null)
				continue;
			vehicle["Odometer"] = Math.Max((int?)vehicle["Odometer"] ?? 0, (int?)row["Odometer"] ?? 0);
			vehicle["LastModifiedBy"] = me.ToString();
			vehicle["SyncVersion"] = ++_Version;
		}
		var location = payload["UserLocation"] as JObject;
		if (location != null) {
			Put("UserLocations", location);
			userChanged = true;
		}
		if (userChanged)
			BumpUser(user);
		if (location != null)
			location["SyncVersion"] = V(user);
		foreach (var log in Array("ErrorLogs"))
			Add("ErrorLogs", log);
		foreach (var log in Array("ActivityLogs"))
			Add("ActivityLogs", log);
		return true;
	}

	/// <summary>
	/// The rows this user may see with a SyncVersion above version, oldest first, at most max (more when the last ones
	/// share a SyncVersion; IsMaxSize when some are left). Also the user and Available, and OrdersToDelete: orders the
	/// device holds that left its lists. A user without mobile access gets only the user.
	/// </summary>
	public JObject Download(JObject user, long version, int max, string apiBase) {
		Guid me = G(user["ID"]);
		var payload = new JObject { ["Available"] = Flag(user, "IsAvailable"), ["IsMaxSize"] = false };
		foreach (string name in new[] { "ActivityLogs", "Customers", "Drivers", "ErrorLogs", "Images", "Items", "Locations", "Modifiers", "Orders",
			"OrderActions", "OrdersToDelete", "Transfers", "PredefinedStatuses", "PriceSets", "Sessions", "StatusChanges", "Vehicles" })
			payload[name] = new JArray();
		payload["User"] = UserJson(user, apiBase);
		payload["UserLocation"] = null;
		if (!Flag(user, "AllowMobileAccess"))
			return payload;

		if (version == 0)
			_Held.RemoveWhere(h => h.User == me);
		var visible = _Tables["Orders"].Where(o => Visible(o, user)).Select(o => G(o["ID"])).ToHashSet();
		bool OfVisible(JObject row) => visible.Contains(G(row["OrderID"]));
		var drivers = _Tables["Users"].Select(u => new JObject { ["ID"] = u["ID"], ["FirstName"] = u["FirstName"], ["LastName"] = u["LastName"],
			["SyncVersion"] = u["SyncVersion"], ["Archived"] = !Flag(u, "AllowMobileAccess") });
		var rows = new (string Name, IEnumerable<JObject> Rows)[] {
			("Orders", _Tables["Orders"].Where(o => visible.Contains(G(o["ID"])))),
			("Items", _Tables["Items"].Where(OfVisible)),
			("Modifiers", _Tables["Modifiers"].Where(OfVisible)),
			("Images", _Tables["Images"].Where(OfVisible)),
			("StatusChanges", _Tables["StatusChanges"].Where(OfVisible)),
			("Transfers", _Tables["Transfers"].Where(OfVisible)),
			("Sessions", _Tables["Sessions"].Where(s => G(s["UserID"]) == me)),
			("UserLocation", _Tables["UserLocations"].Where(l => G(l["UserID"]) == me)),
			("Customers", _Tables["Customers"]), ("Locations", _Tables["Locations"]), ("PriceSets", _Tables["PriceSets"]),
			("PredefinedStatuses", _Tables["PredefinedStatuses"]), ("Vehicles", _Tables["Vehicles"]), ("Drivers", drivers)
		}.SelectMany(t => t.Rows.Where(r => V(r) > version).Select(r => (t.Name, Row: r))).OrderBy(r => V(r.Row)).ToList();

		int count = rows.Count;
		if (count > max) {
			long top = V(rows[max - 1].Row);
			rows = rows.TakeWhile(r => V(r.Row) <= top).ToList();
		}
		payload["IsMaxSize"] = rows.Count < count;
		foreach (var (name, row) in rows) {
			if (name == "UserLocation")
				payload["UserLocation"] = row.DeepClone();
			else
				((JArray)payload[name]).Add(row.DeepClone());
			if (name == "Orders") {
				_Held.Add((me, G(row["ID"])));
				_Sent[(me, G(row["ID"]))] = (JObject)row.DeepClone();
			}
		}
		foreach (var held in _Held.Where(h => h.User == me && !visible.Contains(h.Order)).ToList()) {
			((JArray)payload["OrdersToDelete"]).Add(held.Order);
			_Held.Remove(held);
		}
		return payload;
	}

	/// <summary>
	/// Everything held, for tests (GET /state).
	/// </summary>
	public JObject State() {
		var state = new JObject { ["Version"] = _Version };
		foreach (var table in _Tables)
			state[table.Key] = new JArray(table.Value.Select(r => r.DeepClone()));
		return state;
	}

	/// <summary>
	/// A dispatcher's change (POST /state/{table}): merges the fields given into the row with that ID, or adds it, and
	/// gives it the next SyncVersion.
	/// </summary>
	public JObject Change(string table, JObject fields) {
		var row = Find(table, G(fields["ID"]));
		if (row == null)
			_Tables[table].Add(row = fields);
		else
			row.Merge(fields);
		if (table.Equals("Orders", StringComparison.OrdinalIgnoreCase))
			Bump(row);
		else
			row["SyncVersion"] = ++_Version;
		return row;
	}
}
