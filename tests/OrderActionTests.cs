using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Android;
using DalraBex.Mobile.Common;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;
using static DalraBex.Mobile.Tests.OrderDetailTests;

namespace DalraBex.Mobile.Tests
{
    public class OrderActionTests
    {
        // OrderDetail's Transfer -> Transfer page (drivers from the data) -> Submit: the order leaves my list and is the
        // other driver's on the server after sync.
        [Fact]
        public void TransferMovesTheOrderToTheOtherDriver()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            var detail = OpenDetail(id);
            TapOn(detail, "Transfer");
            WaitFor(() => CurrentPage is Transfer);
            var transfer = OnMain(() => (Transfer)CurrentPage);
            WaitFor(() => transfer.FindByName<Picker>("DriverPicker").Items.Contains("Baker, Bob"));
            Tap(() =>
            {
                var picker = transfer.FindByName<Picker>("DriverPicker");
                picker.SelectedIndex = picker.Items.IndexOf("Baker, Bob");
                transfer.FindByName<Editor>("NotesEditor").Text = "left with Bob";
            });
            TapOn(transfer, "Transfer Order");
            WaitFor(() => CurrentPage?.Parent is ShellContent);
            Sync();
            Assert.Equal(Driver2, (string)ServerOrder(id)["CurrentAssignedDriverID"]);
            Assert.Contains(ServerState()["Transfers"], t => (Guid)t["OrderID"] == id && (string)t["Notes"] == "left with Bob");
            WaitFor(() => Orders().All(o => o.ID != id));
        }

        // OrderDetail's Edit Order -> EditOrder: a field's scan button fills it from the scanner; a sync bringing the
        // dispatcher's change of the order shows the Data Changed prompt, whose Yes takes the server's value; Update
        // Order saves, and both reach the server. A status the picker does not list (another level's) is kept.
        const string PickedUp = "e0000000-0000-0000-0000-000000000002";
        [Fact]
        public void EditOrderScansPromptsOnServerChangeAndSaves()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, ReferenceNumber = "", StatusID = PickedUp })["ID"];
            Sync();
            TapOn(OpenDetail(id), "Edit Order");
            WaitFor(() => CurrentPage is EditOrder);
            var edit = OnMain(() => (EditOrder)CurrentPage);
            Tap(() => Send(Tree(edit).OfType<Grid>().First(g => Tree(g).OfType<Label>().Any(l => l.Text == "Reference Number")).Children.OfType<ScalableButton>().Single()));
            ScanText("REF-777");
            WaitFor(() => CurrentPage == edit && Tree(edit).OfType<Entry>().Any(e => e.Text == "REF-777"));

            // The dispatcher edits while the device's own change (opening the order marked it viewed) is not yet sent.
            DeviceState.Answers.Enqueue("Yes");
            Dispatch("Orders", new { ID = id, Comments = "Ring twice" });
            Sync();
            WaitFor(() => Tree(edit).OfType<Editor>().Any(e => e.Text == "Ring twice"));
            Assert.Contains(DeviceState.Records, r => r.StartsWith("alert: Data Changed"));

            TapOn(edit, "Update Order");
            WaitFor(() => CurrentPage is OrderDetail);
            Sync();
            Assert.Equal("REF-777", (string)ServerOrder(id)["ReferenceNumber"]);
            Assert.Equal("Ring twice", (string)ServerOrder(id)["Comments"]);
            Assert.Equal(PickedUp, (string)ServerOrder(id)["StatusID"]);
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
        }

        // On a device whose language writes decimal commas, Map on LocationDetail still reads the location's stored
        // coordinates and hands the navigation app "lat,lon" with decimal points.
        [Fact]
        public void MapLinksKeepDecimalPointsUnderACommaCulture()
        {
            SignIn();
            var page = OpenLocationDetail(id => new { ID = id, Company = "Quai Nord", Address1 = "1 Quai", City = "Ottawa", LatitudeLongitude = "45.4260,-75.6920", Archived = false });
            var (culture, preference) = (CultureInfo.DefaultThreadCurrentCulture, OnMain(() => App.User.NavigationPreference));
            try
            {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
                OnMain(() => { App.User.NavigationPreference = User.NavigationLocationPreference.Coordinates; App.NavigationProvider = App.NavigationApi.Waze; return true; });
                int seen = DeviceState.Records.Count;
                TapOn(page, "Map");
                OnMain(() => App.NavigationProvider = App.NavigationApi.GoogleMaps);
                TapOn(page, "Map");
                WaitFor(() => DeviceState.Records.Skip(seen).Count(r => r.StartsWith("launch:")) == 2);
                var records = DeviceState.Records.Skip(seen).Where(r => r.StartsWith("launch:")).ToList();
                Assert.Contains("ll=45.426,-75.692&", records[0]);
                Assert.Contains("destination=45.426,-75.692&", records[1]);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
                OnMain(() => { App.User.NavigationPreference = preference; App.NavigationProvider = App.NavigationApi.Default; return Shell.Current.Navigation.PopToRootAsync(); });
            }
        }

        // OrderDetail's Update Status -> StatusUpdate: a predefined label picked and submitted is stored as the order's
        // StatusID with a StatusChange row, and both reach the server.
        [Fact]
        public void UpdateStatusStoresTheLabelAndReachesTheServer()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            TapOn(OpenDetail(id), "Update Status");
            WaitFor(() => CurrentPage is StatusUpdate);
            var page = OnMain(() => (StatusUpdate)CurrentPage);
            var picker = OnMain(() => page.FindByName<Picker>("StatusPicker"));
            WaitFor(() => picker.Items.Contains("Waiting at dock"));
            Tap(() => picker.SelectedIndex = picker.Items.IndexOf("Waiting at dock"));
            TapOn(page, "Update Status");
            WaitFor(() => CurrentPage is OrderDetail);
            var status = Guid.Parse("e0000000-0000-0000-0000-000000000001");
            WaitFor(() => App.Database.GetOrder(id).StatusID == status);
            Sync();
            Assert.Equal(status, (Guid)ServerOrder(id)["StatusID"]);
            Assert.Contains(ServerState()["StatusChanges"], c => (Guid)c["OrderID"] == id && (string)c["StatusText"] == "Waiting at dock");
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
        }

        // OrderDetail's collection Details -> LocationDetail: Call dials the phone, Map launches navigation, tapping the
        // e-mail opens a mailto: and a long press on the contact copies the address. The LongPress effect needs a native
        // view to fire, which the device stand-in has not, so the test runs the bound command as the effect's handler does.
        [Fact]
        public void LocationDetailCallsMapsMailsAndCopies()
        {
            SignIn();
            var page = OpenLocationDetail(id => new { ID = id, Company = "Fjord Labs", Contact = "Ines", Phone = "613-555-0199", Email = "ines@fjord.example",
                Address1 = "7 Rideau St", City = "Ottawa", State = "ON", PostalCode = "K1N 5W8", Country = "Canada", LatitudeLongitude = "45.4260,-75.6920", Archived = false });
            int seen = DeviceState.Records.Count;
            TapOn(page, "Call");
            TapOn(page, "Map");
            Tap(() => Send(page.FindByName<Label>("LocationEmailLabel")));
            var contact = OnMain(() => page.FindByName<Label>("LocationCompanyNameLabel").Parent);
            OnMain(() => { Common.Effects.LongPress.GetCommand(contact).Execute(Common.Effects.LongPress.GetCommandParameter(contact)); return true; });
            WaitFor(() => DeviceState.Records.Skip(seen).Any(r => r.StartsWith("clipboard:")));
            var records = DeviceState.Records.Skip(seen).ToList();
            Assert.Contains("dial: 613-555-0199", records);
            Assert.Contains(records, r => r.StartsWith("map: 7 Rideau St, Ottawa, ON K1N 5W8"));
            Assert.Contains(records, r => r.StartsWith("launch: mailto:") && r.EndsWith("ines@fjord.example"));
            Assert.Contains(records, r => r.StartsWith("clipboard: 7 Rideau St"));
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
        }

        /// <summary>The user scans this text with the scanner page on top.</summary>
        internal static void ScanText(string text)
        {
            WaitFor(() => CurrentPage is ZXing.Net.Mobile.Forms.ZXingScannerPage);
            OnMain(() => { ((ZXing.Net.Mobile.Forms.ZXingScannerPage)CurrentPage).Scan(text, ZXing.BarcodeFormat.CODE_128); return true; });
        }

        // The dispatcher adds a location (its fields made from its new ID) and an order collected there; the user opens the
        // order and its collection Details, which show the location's company.
        static LocationDetail OpenLocationDetail(Func<Guid, object> location)
        {
            var id = Guid.NewGuid();
            var row = Dispatch("Locations", location(id));
            var order = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, CollectionLocationID = id })["ID"];
            Sync();
            var detail = OpenDetail(order);
            WaitFor(() => Tree(detail).OfType<Label>().Any(l => l.Text == (string)row["Company"]));
            TapOn(detail, "Details");
            WaitFor(() => CurrentPage is LocationDetail);
            return OnMain(() => (LocationDetail)CurrentPage);
        }
    }
}
