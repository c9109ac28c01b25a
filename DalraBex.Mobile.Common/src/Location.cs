using System;
using System.Linq;

using SQLite;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// A collection or delivery place (Order.CollectionLocationID / DeliveryLocationID). Downloaded
	/// only. Equality is by value, so the copies that different orders load of one place compare
	/// equal (the map pins use Except/Intersect on them).
	/// </summary>
	public class Location {
		[PrimaryKey, Unique, NotNull]
		public Guid ID { get; set; }

		public string Company { get; set; }

		/// <summary>
		/// Default name for "Collected from" / "Delivered to".
		/// </summary>
		public string Contact { get; set; }

		public string Address1 { get; set; }

		public string Address2 { get; set; }

		public string City { get; set; }

		public string State { get; set; }

		public string PostalCode { get; set; }

		public string Country { get; set; }

		public string Email { get; set; }

		public string Phone { get; set; }

		public string Comments { get; set; }

		/// <summary>
		/// "lat,long"; empty when the place has to be found by its address.
		/// </summary>
		public string LatitudeLongitude { get; set; }

		public long SyncVersion { get; set; }

		public bool Archived { get; set; }

		public string DisplayName => new[] { Company, Contact, ToShortAddressString() }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

		/// <summary>
		/// "City, State PostalCode", leaving out the blank parts.
		/// </summary>
		public string Locality => Join(", ", City, Join(" ", State, PostalCode));

		/// <summary>
		/// LatitudeLongitude as a map position; (0,0) when it is blank or invalid.
		/// </summary>
		public Xamarin.Forms.Maps.Position MapPosition {
			get {
				var coordinates = LatitudeLongitude.ParseCoordinates();
				return new Xamarin.Forms.Maps.Position(coordinates.Latitude, coordinates.Longitude);
			}
		}

		public string ToAddressString() => Join(", ", Address1, Address2, Locality, Country);

		public string ToAddressStringPrimaryBlock() => Join(Environment.NewLine, Address1, Address2, Locality, Country);

		public string ToShortAddressString() => Join(", ", Address1, City);

		/// <summary>
		/// The address in one line, as given to the geocoder.
		/// </summary>
		public override string ToString() => ToAddressString();

		public override bool Equals(object obj) => obj is Location other && Values().Equals(other.Values());

		public override int GetHashCode() => Values().GetHashCode();

		(Guid, string, string, string, string, string, string, string, string, string) Values()
			=> (ID, Company, Contact, Address1, Address2, City, State, PostalCode, Country, LatitudeLongitude);

		static string Join(string separator, params string[] parts)
			=> string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
	}
}
