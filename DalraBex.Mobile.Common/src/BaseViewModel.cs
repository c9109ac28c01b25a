using System.ComponentModel;
using Newtonsoft.Json;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// Base of the view models (and of Order): raises PropertyChanged and exposes the app state that
	/// several screens show. Its properties are neither stored nor serialised.
	/// </summary>
	public abstract class BaseViewModel : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		/// <summary>
		/// Re-reads every bound property.
		/// </summary>
		public void Refresh() => OnPropertyChanged(string.Empty);

		[JsonIgnore, SQLite.Ignore]
		public bool IsSynchronizing => App.IsSynchronizing;

		[JsonIgnore, SQLite.Ignore]
		public bool IsRebuilding => App.IsRebuilding;

		[JsonIgnore, SQLite.Ignore]
		public bool IsLocationAvailable => App.IsLocationAvailable;

		[JsonIgnore, SQLite.Ignore]
		public bool IsNetworkAccessAvailable => App.IsNetworkAvailable;

		[JsonIgnore, SQLite.Ignore]
		public string CompanyID => App.CompanyID;

		[JsonIgnore, SQLite.Ignore]
		public string Username => App.Username;

		[JsonIgnore, SQLite.Ignore]
		public string UserFullName => App.User?.FullName;

		[JsonIgnore, SQLite.Ignore]
		public string Version => Globals.Version;
	}
}
