using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Essentials;
using Xamarin.Forms;

using DalraBex.Mobile.Common.Logging;

namespace DalraBex.Mobile.Common {
	/// <summary>
	/// Two-way sync of the local Database with the company server. Upload: POST
	/// payloadUpload?userID= with the Base64 JSON Payload (SerializeJSON) of the rows marked
	/// ClientChanged, answered with true. Download: GET
	/// payloadDownload?userID=&amp;syncVersion=&amp;maxRecords=, answered with a Base64 JSON Payload
	/// of the rows newer than syncVersion, again while IsMaxSize. Positions: POST positions?userID=
	/// with the stored Position rows, answered with the count stored. Errors are logged, not thrown.
	/// </summary>
	public class SyncManager {
		public class SyncResult {
			public bool HasNewData { get; set; }
			public bool HasUploadedData { get; set; }
			public int TotalCount { get; set; }
		}

		public class SyncCompletedEventArgs : EventArgs {
			public SyncCompletedEventArgs(SyncResult results) => Results = results;

			public SyncResult Results { get; }
		}

		public delegate void SyncCompletedEventHandler(object sender, SyncCompletedEventArgs e);

		const string URL_POSITIONS = "positions";

		/// <summary>
		/// A sync asked for this soon after the last one is skipped unless ignoreCooldown (repeated taps).
		/// </summary>
		const int COOLDOWN_SECONDS = 3;

		int _Running;
		bool _Requested;

		public event EventHandler SyncStarted;
		public event ProgressChangedEventHandler SyncProgressChanged;
		public event SyncCompletedEventHandler SyncCompleted;

		public bool IsSynchronizing => _Running == 1;

		/// <summary>
		/// When the last sync succeeded (UTC); MinValue = never.
		/// </summary>
		public DateTime LastSyncDate { get; private set; } = DateTime.MinValue;

		/// <summary>
		/// Uploads the local changes, then downloads what is new. Returns null without syncing when
		/// no user is signed in, within COOLDOWN_SECONDS of the last sync unless ignoreCooldown,
		/// or while a sync runs (it runs once more when that ends). Sets
		/// MainViewModel.LastSyncSuccessful: false when the sync could not complete.
		/// </summary>
		public async Task<SyncResult> TrySynchronize(bool download, bool upload, bool ignoreCooldown) {
			if (App.User == null || (!ignoreCooldown && DateTime.UtcNow - LastSyncDate < TimeSpan.FromSeconds(COOLDOWN_SECONDS)))
				return null;
			if (Interlocked.Exchange(ref _Running, 1) == 1) {
				_Requested = true;
				return null;
			}

			var result = new SyncResult();
			bool completed = false;
			try {
				SyncStarted?.Invoke(this, EventArgs.Empty);
				Progress(0);
				if (App.IsNetworkAvailable) {
					Guid userId = App.User.ID;
					if (upload) {
						int sent = await UploadAsync(userId);
						result.HasUploadedData = sent > 0;
						result.TotalCount += sent;
					}
					Progress(50);
					if (download)
						await DownloadAsync(userId, result);
					LastSyncDate = DateTime.UtcNow;
					completed = true;
				}
			} catch (Exception ex) {
				await new ErrorLog(ex, "Synchronization failed").SendAsync();
			} finally {
				_Running = 0;
				App.MainViewModel.LastSyncSuccessful = completed;
				Progress(100);
				SyncCompleted?.Invoke(this, new SyncCompletedEventArgs(result));
			}

			if (_Requested) {
				_Requested = false;
				await TrySynchronize(true, true, true);
			}
			return result;
		}

		/// <summary>
		/// Before sign-out: with local changes not yet sent, asks the user whether to send them.
		/// False when the user declines; true otherwise, after the sync if accepted.
		/// </summary>
		public async Task<bool> TrySynchronizePrompt(bool download, bool upload) {
			try {
				var changes = await App.Database.GetChangesAsync();
				int pending = changes.Count() - changes.ErrorLogs.Length - changes.ActivityLogs.Length;
				if (pending == 0)
					return true;
				if (!await MainThread.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert("DalraBex Mobile",
						$"You have {pending} change{(pending == 1 ? string.Empty : "s")} not yet sent to the server. Send them before signing out?", "Send", "Cancel")))
					return false;
				while (IsSynchronizing)
					await Task.Delay(250);
				await TrySynchronize(download, upload, true);
			} catch (Exception ex) {
				await new ErrorLog(ex, "Synchronization prompt failed").SendAsync();
			}
			return true;
		}

		/// <summary>
		/// Sends the stored GPS positions and deletes them once the server has stored them.
		/// Returns how many the server stored.
		/// </summary>
		public async Task<int> TrySynchronizePosition() {
			try {
				var positions = await App.Database.GetPositionsAsync();
				if (App.User == null || !App.IsNetworkAvailable || positions.Count == 0)
					return 0;
				int stored = await App.Service.TryPostObject<int>($"{URL_POSITIONS}?userID={App.User.ID}", positions, true);
				if (stored > 0)
					await App.Database.DeletePositionsAsync(positions);
				return stored;
			} catch (Exception ex) {
				await new ErrorLog(ex, "Position synchronization failed").SendAsync();
				return 0;
			}
		}

		async Task<int> UploadAsync(Guid userId) {
			var payload = await App.Database.GetChangesAsync();
			int count = payload.Count();
			if (count == 0)
				return 0;
			if (!await App.Service.TryPostObject<bool>($"{RestService.URL_PAYLOAD_UPLOAD}?userID={userId}", payload.SerializeJSON(), true, RestService.TimeoutMaximum))
				throw new RestException(RestService.LastPostResponse);
			await App.Database.ClearChangesAsync(payload);
			return count;
		}

		async Task DownloadAsync(Guid userId, SyncResult result) {
			int received = 0, orders = 0;
			Payload payload;
			long version, next = await App.Database.GetSyncVersionAsync();
			do {
				version = next;
				string data = await App.Service.TryGetObject<string>($"{RestService.URL_PAYLOAD_DOWNLOAD}?userID={userId}&syncVersion={version}&maxRecords={App.MAX_RECORDS_DOWNLOAD_ORDERS}", true, RestService.TimeoutMaximum);
				payload = data?.DeserializeJSON<Payload>() ?? throw new RestException(RestService.LastGetResponse);
				await App.Database.WriteAsync(payload);
				received += payload.Count() - (payload.User != null ? 1 : 0);
				orders += payload.Orders?.Length ?? 0;
				next = await App.Database.GetSyncVersionAsync();
			} while (payload.IsMaxSize && next > version);

			// Reads App.InitialSyncCompleted before it is set below.
			App.User?.UpdateFrom(payload);
			App.InitialSyncCompleted = true;
			App.LastSyncOrderCount = orders;
			result.HasNewData = received > 0;
			result.TotalCount += received;
		}

		void Progress(int percent) => SyncProgressChanged?.Invoke(this, new ProgressChangedEventArgs(percent, null));
	}
}
