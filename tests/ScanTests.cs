using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using DalraBex.Mobile.Common;
using DevExpress.XamarinForms.DataGrid;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;
using static DalraBex.Mobile.Tests.OrderActionTests;
using static DalraBex.Mobile.Tests.OrderDetailTests;

namespace DalraBex.Mobile.Tests
{
    public class ScanTests
    {
        // Toolbar scan -> scanner -> a tracking number that matches opens the ScanList with that order; its Scan Barcode
        // adds the next order, a scan without match shows its banner, and a row's remove button takes the row out.
        [Fact]
        public void ToolbarScanOpensTheScanListAndMoreScansAddRows()
        {
            SignIn();
            var first = AddOrder(new { CurrentAssignedDriverID = Driver1 });
            var second = AddOrder(new { CurrentAssignedDriverID = Driver1 });
            Sync();
            var list = OpenScanList((string)first["TrackingNumber"]);
            Assert.Equal(new[] { (Guid)first["ID"] }, OnMain(() => Rows(list).Select(o => o.ID)));

            TapOn(list, "Scan Barcode");
            ScanText((string)second["TrackingNumber"]);
            WaitFor(() => CurrentPage == list && Rows(list).Count == 2);
            TapOn(list, "Scan Barcode");
            ScanText("NO-SUCH-CODE");
            WaitFor(() => CurrentPage == list && list.FindByName<Label>("ResultMessage").Text == "Match not found: NO-SUCH-CODE");
            Assert.Equal(2, OnMain(() => Rows(list).Count));

            // The grid shows each row through a ScanDataTemplate whose BindingContext is the row's CellData.
            var row = OnMain(() => new ScanDataTemplate { Parent = list.FindByName<DataGridView>("ScanListView"), BindingContext = new CellData(Rows(list).Single(o => o.ID == (Guid)first["ID"])) });
            Tap(() => Send(row.FindByName<View>("RemoveButton")));
            Assert.Equal(new[] { (Guid)second["ID"] }, OnMain(() => Rows(list).Select(o => o.ID)));
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
        }

        // A scan that matches no order opens the ScanList empty, with the text in its banner.
        [Fact]
        public void ToolbarScanWithoutMatchOpensAnEmptyScanListWithTheText()
        {
            SignIn();
            var list = OpenScanList("NOT-AN-ORDER");
            Assert.Empty(OnMain(() => Rows(list)));
            Assert.True(OnMain(() => list.FindByName<View>("Result").IsVisible && list.FindByName<Label>("ResultMessage").Text == "Match not found: NOT-AN-ORDER"));
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
        }

        // Accept Assignments on scanned unassigned orders makes them mine on the server; Reject Assignments gives them back.
        [Fact]
        public void ScanListAcceptsThenRejectsTheScannedOrders()
        {
            SignIn();
            var ids = new[] { AddOrder(new { CurrentAssignedDriverID = Guid.Empty, Status = 1 }), AddOrder(new { CurrentAssignedDriverID = Guid.Empty, Status = 1 }) };
            Sync();
            var list = OpenScanList((string)ids[0]["TrackingNumber"]);
            TapOn(list, "Scan Barcode");
            ScanText((string)ids[1]["TrackingNumber"]);
            WaitFor(() => CurrentPage == list && Rows(list).Count == 2);

            DeviceState.Answers.Enqueue("Yes");
            TapOn(list, "Accept\nAssignments");
            WaitFor(() => Rows(list).All(o => o.IsAssignedToUser) && list.FindByName<View>("UnacceptButton").IsVisible);
            Sync();
            Assert.All(ids, o => Assert.Equal(Driver1, (string)ServerOrder(o["ID"])["CurrentAssignedDriverID"]));

            DeviceState.Answers.Enqueue("Yes");
            TapOn(list, "Reject\nAssignments");
            WaitFor(() => Rows(list).All(o => o.IsUnassigned));
            Sync();
            Assert.All(ids, o => Assert.Equal(Guid.Empty, Guid.Parse((string)ServerOrder(o["ID"])["CurrentAssignedDriverID"])));
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
        }

        // Mark As opens MarkAs with the scanned orders; Transfer moves them all to the driver chosen, on the server.
        [Fact]
        public void ScanListMarksAsAndTransfersTheScannedOrders()
        {
            SignIn();
            var ids = new[] { AddOrder(new { CurrentAssignedDriverID = Driver1 }), AddOrder(new { CurrentAssignedDriverID = Driver1 }) };
            Sync();
            var list = OpenScanList((string)ids[0]["TrackingNumber"]);
            TapOn(list, "Scan Barcode");
            ScanText((string)ids[1]["TrackingNumber"]);
            WaitFor(() => CurrentPage == list && Rows(list).Count == 2);

            TapOn(list, "Mark as\nCollected");
            WaitFor(() => CurrentPage is MarkAs markAs && markAs.Orders.Count() == 2);
            OnMain(() => Shell.Current.Navigation.PopAsync());
            WaitFor(() => CurrentPage == list);

            TapOn(list, "Transfer\n");
            WaitFor(() => CurrentPage is Transfer);
            var transfer = OnMain(() => (Transfer)CurrentPage);
            WaitFor(() => transfer.FindByName<Picker>("DriverPicker").Items.Contains("Baker, Bob"));
            Tap(() => transfer.FindByName<Picker>("DriverPicker").SelectedIndex = transfer.FindByName<Picker>("DriverPicker").Items.IndexOf("Baker, Bob"));
            TapOn(transfer, "Transfer Orders");
            WaitFor(() => CurrentPage == list);
            Sync();
            Assert.All(ids, o => Assert.Equal(Driver2, (string)ServerOrder(o["ID"])["CurrentAssignedDriverID"]));
            OnMain(() => Shell.Current.Navigation.PopToRootAsync());
        }

        /// <summary>The user taps the toolbar's scan button and scans the text; returns the ScanList it opens.</summary>
        static ScanList OpenScanList(string text)
        {
            Tap(() => ((IMenuItemController)CurrentPage.ToolbarItems.Single(i => i.Command == App.MainViewModel.ToolbarScanCommand)).Activate());
            ScanText(text);
            WaitFor(() => CurrentPage is ScanList);
            return OnMain(() => (ScanList)CurrentPage);
        }

        static IList<Order> Rows(ScanList list) => list.FindByName<DataGridView>("ScanListView").VisibleItems.Cast<Order>().ToList();
    }
}
