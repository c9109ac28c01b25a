/*
 * Backs a status-update screen for one order. It loads the predefined statuses allowed for the
 * order's base status, keeps a most-recently-used list of chosen statuses, and saves a chosen
 * status both as a change record and on the order. LoadStatusesAsync must run before the MRU
 * properties mean anything, because it rebuilds MRUStatusList from a "||"-joined string in
 * Application.Current.Properties. SubmitCommand moves the chosen status to the front of that list
 * and writes it back through UpdateMRUStatusesAsync. The constructor makes sure the setting key
 * exists, since both load and save skip their work when it is missing.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace DalraBex.Mobile.Common
{
    public class StatusUpdateViewModel : BaseViewModel
    {
        private bool allowSubmit;

        public Order Order { get; set; }

        public DataSource.OrderContext DataContext { get; set; }

        public List<PredefinedStatus> StatusList { get; set; } = new List<PredefinedStatus>();

        public List<PredefinedStatus> MRUStatusList { get; set; } = new List<PredefinedStatus>();

        /// <summary>
        /// The three MRU slots return null when the list is shorter: with two entries, MRUStatus3
        /// is null and ShowMRUStatus3 is false. Entries past the third are kept but never shown.
        /// </summary>
        public PredefinedStatus MRUStatus1 { get => MRUStatusList.Count >= 1 ? MRUStatusList[0] : null; }

        public PredefinedStatus MRUStatus2 { get => MRUStatusList.Count >= 2 ? MRUStatusList[1] : null; }

        public PredefinedStatus MRUStatus3 { get => MRUStatusList.Count >= 3 ? MRUStatusList[2] : null; }

        #region Properties/Binding Related

        public Command SubmitCommand
        {
            // A new Command is built on each read of this property. It does nothing unless an
            // order is set and the parameter is a PredefinedStatus.
            get => new Command(async (arg) =>
            {
                if (Order != null && arg is PredefinedStatus status)
                {
                    // The change record keeps the order's current base Status next to the chosen
                    // StatusID and is written before the order itself. Both records are marked
                    // ClientChanged.
                    try
                    {
                        // insert status change record
                        await App.Database.InsertOrReplaceAsync(new StatusChange() { ID = Guid.NewGuid(), OrderID = Order.ID, Status = Order.Status, StatusID = status.ID, StatusText = status.Name, Timestamp = DateTime.UtcNow, LastModifiedBy = App.User.ID, ClientChanged = true, Archived = false });

                        Order.StatusID = status.ID;
                        Order.ClientChanged = true;
                        await App.Database.InsertOrReplaceAsync(Order);

                        // Removing before inserting at index 0 keeps each status in the list once:
                        // choosing B from [A, B, C] gives [B, A, C].
                        MRUStatusList.Remove(status);
                        MRUStatusList.Insert(0, status);
                        await UpdateMRUStatusesAsync(MRUStatusList.ToArray());

                        // The data is saved locally either way. Network availability only decides
                        // whether a sync is requested now or the user is told it waits for the
                        // next sync.
                        if (App.IsNetworkAvailable)
                        {
                            App.DisplayToast("Status update successful!");
                            App.RequestSynchronization(true, true, true);
                        }
                        else
                        {
                            App.DisplayToast($"No internet connection.{Environment.NewLine}Status update will be sent on next sync.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in any save above shows a generic toast and sends an error
                        // log. Writes that already succeeded stay in place.
                        App.DisplayToast("An error has occurred. Please try again later.");
                        await new ErrorLog(ex, "Failed to submit order status update.").SendAsync(true);
                    }
                }
            });
        }

        public bool AllowSubmit
        {
            get => allowSubmit;
            set
            {
                // Notifies only on a real change, so setting the same value again raises no
                // PropertyChanged.
                if (allowSubmit != value)
                {
                    allowSubmit = value;
                    OnPropertyChanged("AllowSubmit");
                }
            }
        }

        public bool ShowMRUStatuses { get => MRUStatusList != null && MRUStatusList.Count > 0; }

        public bool ShowMRUStatus1 { get => MRUStatus1 != null; }

        public bool ShowMRUStatus2 { get => MRUStatus2 != null; }

        public bool ShowMRUStatus3 { get => MRUStatus3 != null; }

        public string TextMRUStatus1 { get => MRUStatus1?.Name; }

        public string TextMRUStatus2 { get => MRUStatus2?.Name; }

        public string TextMRUStatus3 { get => MRUStatus3?.Name; }

        public string TrackingLabelText { get => Order?.TrackingNumber; }

        /// <summary>
        /// Orders in AssignedInRoute keep their own MRU list. Every other status, and a null order,
        /// share the Dispatched key.
        /// </summary>
        private string MRUStatusesSettingName
        {
            get
            {
                if (Order?.Status == Order.StatusBase.AssignedInRoute)
                    return $"MRUStatuses_{Order.StatusBase.AssignedInRoute}";
                else
                    return $"MRUStatuses_{Order.StatusBase.Dispatched}";
            }
        }

        #endregion

        public StatusUpdateViewModel(DataSource.OrderContext context, Order order)
        {
            Order = order;
            DataContext = context;

            // Seeds the key with an empty string so that LoadStatusesAsync and
            // UpdateMRUStatusesAsync, which both require the key, can run. An existing list is
            // left untouched, and nothing is added when Application.Current is null.
            if (Application.Current?.Properties?.ContainsKey(MRUStatusesSettingName) == false)
                Application.Current.Properties.Add(MRUStatusesSettingName, string.Empty);
        }

        public async Task LoadStatusesAsync()
        {
            // Runs on a worker thread. Exceptions are not caught here, so they reach the awaiting
            // caller.
            await Task.Run(async () =>
            {
                if (Order != null)
                {

                    try
                    {
                        // Cleared first, so if no statuses load or the key is missing, the list
                        // stays empty instead of showing stale entries.
                        MRUStatusList?.Clear();

                        // load the predefined statuses
                        StatusList = await App.Database.GetPredefinedStatusesAsync((int)Order.Status);

                        // build mru status list
                        if (StatusList?.Count > 0 && Application.Current?.Properties?.ContainsKey(MRUStatusesSettingName) == true)
                        {
                            List<PredefinedStatus> mruStatuses = new List<PredefinedStatus>();

                            object mruProp = Application.Current.Properties[MRUStatusesSettingName];

                            if (mruProp is string mruString)
                            {
                                // A stored value with no "||" and two or three comma parts is read
                                // as comma-joined. For example, "a,b" has 2 comma parts and 1 pipe
                                // part, so it becomes "a||b". A single value, or four or more
                                // comma parts, is left as is.
                                int commaPartCount = (mruString.Split(',')).Count();
                                int pipePartCount = (mruString.Split(new[] { "||" }, StringSplitOptions.None)).Count();
                                if (pipePartCount == 1 && (commaPartCount == 2 || commaPartCount ==3))// there is 1 change for  comma or 2 or 3 changes for comma delimeters
                                {
                                    mruString = mruString.Replace(",", "||");
                                }

                                foreach (string statusValue in mruString.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    // GUID entries are matched against StatusList and dropped when
                                    // not found. Any other text becomes a placeholder with
                                    // Guid.Empty at the order's status level.
                                    if (Guid.TryParse(statusValue, out Guid id))
                                    {
                                        PredefinedStatus status = StatusList.Find(x => x.ID == id);

                                        if (status != null)
                                        {
                                            mruStatuses.Add(status);
                                        }
                                    }
                                    else
                                    {
                                        // string, so conver to a dummy PredefinedStatus
                                        mruStatuses.Add(new PredefinedStatus() { ID = Guid.Empty, Level = (int)Order.Status, Name = statusValue, SyncVersion = 0, Archived = false });
                                    }
                                }
                            }

                            // Assigned only when the stored value was read, replacing the list
                            // cleared above.
                            MRUStatusList = mruStatuses;
                        }
                    }
                    finally
                    {
                        // Runs even when loading throws, so bindings re-read the cleared or
                        // rebuilt list.
                        Refresh();
                    }

                }
            });
        }

        public async Task UpdateMRUStatusesAsync(params PredefinedStatus[] mruStatuses)
        {
            await Task.Run(async () =>
            {
                try
                {
                    // Skips saving when there is no order, no array or no key, so the
                    // constructor's seeding must have run first.
                    if (Order != null && mruStatuses != null && Application.Current?.Properties?.ContainsKey(MRUStatusesSettingName) == true)
                    {
                        List<string> entries = new List<string>();

                        foreach (var status in mruStatuses)
                        {
                            if (status != null)
                            {
                                // Real statuses are stored by ID and placeholders by name.
                                // LoadStatusesAsync reads a name back as a placeholder when it
                                // does not parse as a GUID.
                                if (status.ID != Guid.Empty)
                                {
                                    entries.Add(status.ID.ToString());
                                }
                                else
                                {
                                    entries.Add(status.Name);
                                }
                            }
                        }

                        // One real status followed by a placeholder named Late gives the ID text,
                        // then "||Late". An empty array gives an empty string, which clears the
                        // stored list.
                        string mruString = String.Join("||", entries);

                        Application.Current.Properties[MRUStatusesSettingName] = mruString;
                    }
                }
                catch (Exception ex)
                {
                    // Save failures are logged and swallowed, so SubmitCommand still goes on to
                    // show its success toast.
                    await new ErrorLog(ex, "Failed to save MRU status update.").SendAsync(true);
                }
            });
        }
    }
}
