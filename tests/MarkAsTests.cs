/*
 * Drives the Mark As flow through the app's own pages, the way a user would. Each test signs in,
 * seeds an order on the server with AddOrder and syncs it to the device, then opens the order's
 * detail page and its Mark As page. It acts on the controls, syncs again and checks the server's
 * JSON state. The helpers OpenMarkAs, Wait, Sign and Scan each wait until the expected page is
 * current before returning it, so the steps run in order. Inputs the app reads later are set
 * before the tap that reads them: the GPS location, queued dialog answers and the next camera or
 * gallery picture.
 */
using System;
using System.Linq;
using Android;
using DalraBex.Mobile.Common;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;
using static DalraBex.Mobile.Tests.AppHost;
using static DalraBex.Mobile.Tests.OrderDetailTests;

namespace DalraBex.Mobile.Tests
{
    public class MarkAsTests
    {
        // OrderDetail -> Mark As (collected, with a predefined status label and a camera photo) -> Mark As (delivered; the
        // signature-required prompt answered No keeps the page, Yes submits): the server shows each status after sync,
        // with the status change, the driver's position (at collection only, as delivery positions are ignored) and
        // location, and the photo.
        [Fact]
        public void MarkCollectedThenDeliveredReachesTheServer()
        {
            SignIn();
            DeviceState.Location = new Xamarin.Essentials.Location(45.4215, -75.6972);
            // Set on the signed-in user so the delivery position is not sent, which is why
            // DriverCoordinatesOnDelivery is expected to be null below; the finally block turns it
            // off again so later tests do not inherit it.
            OnMain(() => App.User.IgnoreDeliveryStopCoordinates = true);
            try
            {
                var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
                Sync();
                var detail = OpenDetail(id);
                var markAs = OpenMarkAs(detail, "Mark as Collected");
                Tap(() =>
                {
                    var picker = markAs.FindByName<Picker>("StatusPicker");
                    // The status is chosen by its label text; if "Picked up" were missing, IndexOf
                    // would give -1 and no status would be selected.
                    picker.SelectedIndex = picker.Items.IndexOf("Picked up");
                });
                TapOn(markAs, "Attach Photo");
                var photo = Wait<Photo>();
                // Must come before the camera tap, because the capture takes whatever picture is
                // queued at that moment.
                MediaGallery(Jpeg(1600, 1200));
                Tap(() => Send(photo.FindByName<View>("CameraButton")));
                TapOn(photo, "Attach");
                // Waiting for the "View Photo" text as well as the page shows that the photo was
                // attached, not only that the page closed.
                WaitFor(() => CurrentPage == markAs && Text(markAs, "View Photo") != null);
                TapOn(markAs, "Mark as Collected");
                WaitFor(() => CurrentPage == detail);
                Sync();
                var state = ServerState();
                var order = state["Orders"].First(o => (Guid)o["ID"] == id);
                // The server is expected to hold status 2 after collection; the delivery step
                // below expects 3.
                Assert.Equal(2, (int)order["Status"]);
                Assert.Equal("Dana Lee", (string)order["CollectedFrom"]);
                Assert.Equal("45.4215,-75.6972", (string)order["DriverCoordinatesOnCollection"]);
                // The order must point at the predefined status picked by name, so the chosen
                // label's ID is read back from the same server state.
                Assert.Equal(state["PredefinedStatuses"].First(s => (string)s["Name"] == "Picked up")["ID"], order["StatusID"]);
                Assert.Contains(state["StatusChanges"], c => (Guid)c["OrderID"] == id && (string)c["StatusText"] == "Picked up" && (int)c["Status"] == 2);
                Assert.Contains(state["Images"], i => (Guid)i["OrderID"] == id && (int)i["ImgType"] == 0 && (int)i["SigType"] == 0);
                // The collection also records a user location tied to the order's collection
                // location.
                Assert.Contains(state["UserLocations"], l => (string)l["UserID"] == Driver1 && (string)l["LocationID"] == (string)order["CollectionLocationID"]);

                markAs = OpenMarkAs(detail, "Mark as Delivered");
                // Record count before the prompt, so Recorded only looks at alerts raised from
                // here on and not at earlier ones.
                int mark = DeviceState.Records.Count;
                // Queued before the tap, because the signature prompt takes the next queued
                // answer.
                DeviceState.Answers.Enqueue("No");
                TapOn(markAs, "Mark as Delivered");
                WaitFor(() => Recorded(mark, "alert: Signature | You have not collected a signature for this order. This order requires a signature. Do you wish to continue? [Yes/No] -> No"));
                // Answering No leaves Mark As current and submits nothing.
                Assert.True(OnMain(() => CurrentPage == markAs));
                DeviceState.Answers.Enqueue("Yes");
                TapOn(markAs, "Mark as Delivered");
                WaitFor(() => CurrentPage?.Parent is ShellContent);
                Sync();
                Assert.Equal(3, (int)ServerOrder(id)["Status"]);
                Assert.Equal("Receiving", (string)ServerOrder(id)["DeliveredTo"]);
                Assert.Null((string)ServerOrder(id)["DriverCoordinatesOnDelivery"]);
            }
            finally { OnMain(() => App.User.IgnoreDeliveryStopCoordinates = false); }
        }

        // Signature page: strokes saved as a PNG signature on the order when the page closes; a cleared pad removes it; with
        // a signature the submit asks nothing and the image reaches the server.
        [Fact]
        public void SignatureIsSavedAsPngClearedAndSent()
        {
            SignIn();
            // Seeded with status 2 (collected), so Mark As opens as "Mark as Delivered".
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, Status = 2 })["ID"];
            Sync();
            var markAs = OpenMarkAs(OpenDetail(id), "Mark as Delivered");
            Sign(markAs, pad => pad.AddStroke(new[] { new Point(10, 40), new Point(300, 10), new Point(600, 50) }));
            OrderImage image = null;
            // Polls the local database, because the signature is stored when the signature page
            // closes and may land after control returns.
            Until(() => (image = Signature(id)) != null);
            // These four bytes are the standard PNG file signature, so the saved image is a PNG.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, image.Data.Take(4));
            // The test expects a 300-pixel-wide image for a stroke that spans x from 10 to 600.
            Assert.Equal(300, SKBitmap.Decode(image.Data).Width);

            Sign(markAs, pad => pad.Clear());
            // Saving an empty pad deletes the stored signature, so the lookup returns null again.
            Until(() => Signature(id) == null);

            Sign(markAs, pad => pad.AddStroke(new[] { new Point(5, 5), new Point(400, 90) }));
            // No answer is queued here: with a signature present, no Signature prompt should
            // appear, which the last assertion checks.
            int mark = DeviceState.Records.Count;
            TapOn(markAs, "Mark as Delivered");
            WaitFor(() => CurrentPage?.Parent is ShellContent);
            Sync();
            Assert.Equal(3, (int)ServerOrder(id)["Status"]);
            // ImgType 1 with SigType 1 is the signature image; the photo test above expects 0 and
            // 0.
            Assert.Contains(ServerState()["Images"], i => (Guid)i["OrderID"] == id && (int)i["ImgType"] == 1 && (int)i["SigType"] == 1);
            Assert.False(Recorded(mark, "alert: Signature"));
        }

        // OrderDetail's Photo from the gallery: resized to fit 800 x 800, at most 200 KB, stored and sent at once.
        [Fact]
        public void PhotoFromTheGalleryIsResizedStoredAndSent()
        {
            SignIn();
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1 })["ID"];
            Sync();
            var detail = OpenDetail(id);
            TapOn(detail, "Photo");
            var photo = Wait<Photo>();
            MediaGallery(Jpeg(1200, 1600));
            Tap(() => Send(photo.FindByName<View>("GalleryButton")));
            TapOn(photo, "Attach");
            WaitFor(() => CurrentPage == detail);
            JToken image = null;
            // There is no Sync before this poll, so the photo must reach the server straight from
            // the Photo page.
            Until(() => (image = ServerState()["Images"].FirstOrDefault(i => (Guid)i["OrderID"] == id)) != null);
            var data = Convert.FromBase64String((string)image["Data"]);
            var bitmap = SKBitmap.Decode(data);
            // 1200 x 1600 fitted into 800 x 800 with its aspect kept: the scale is 800 / 1600 =
            // 0.5, giving 600 x 800.
            Assert.Equal((600, 800), (bitmap.Width, bitmap.Height));
            Assert.True(data.Length <= 200 * 1024);
            Back();
        }

        // COD page: leaving without a choice warns; Cash is kept on the order and reaches the server with the delivery.
        [Fact]
        public void CodPaymentMethodIsChosenWarnedAndSent()
        {
            SignIn();
            // Seeded as collected, with COD fields set, so the delivery page offers "Collect COD".
            var id = (Guid)AddOrder(new { CurrentAssignedDriverID = Driver1, Status = 2, CODOptions = 2, CODAmount = 12.5 })["ID"];
            Sync();
            var markAs = OpenMarkAs(OpenDetail(id), "Mark as Delivered");
            TapOn(markAs, "Collect COD");
            Wait<COD>();
            int mark = DeviceState.Records.Count;
            // Leaving the COD page without choosing a payment method raises the warning and
            // returns to Mark As.
            DeviceState.PressBack();
            WaitFor(() => CurrentPage == markAs && Recorded(mark, "alert: Warning | You have not selected a payment method"));

            TapOn(markAs, "Collect COD");
            var cod = Wait<COD>();
            Tap(() => Send(cod.FindByName<View>("CashButton")));
            DeviceState.PressBack();
            WaitFor(() => CurrentPage == markAs);
            // Yes answers the signature prompt, since no signature was collected for this order.
            DeviceState.Answers.Enqueue("Yes");
            TapOn(markAs, "Mark as Delivered");
            WaitFor(() => CurrentPage?.Parent is ShellContent);
            Sync();
            Assert.Equal((int)Order.PaymentMethod.Cash, (int?)ServerOrder(id)["CODPaymentMethod"]);
            // Exactly one warning since the mark: leaving again after choosing Cash must not warn.
            Assert.Single(DeviceState.Records.Skip(mark).Where(r => r.StartsWith("alert: Warning")));
        }

        // driver2 must deliver near the address (proximity refusal far away), verifies the order's barcode with a scan
        // and must name a contact.
        [Fact]
        public void RestrictedDriverIsHeldToPositionBarcodeAndContact()
        {
            SignIn("driver2");
            var order = AddOrder(new { CurrentAssignedDriverID = Driver2, Status = 2 });
            var id = (Guid)order["ID"];
            Sync();
            // A position away from the delivery address; the page reports the wrong location and
            // keeps Submit disabled.
            DeviceState.Location = new Xamarin.Essentials.Location(45.5, -75.5);
            var detail = OpenDetail(id);
            var markAs = OpenMarkAs(detail, "Mark as Delivered");
            WaitFor(() => Text(markAs, "You appear to be at the wrong location") != null);
            Assert.False(OnMain(() => markAs.FindByName<View>("SubmitButton").IsEnabled));
            DeviceState.PressBack();
            WaitFor(() => CurrentPage == detail);

            // A position the page accepts as the delivery address.
            DeviceState.Location = new Xamarin.Essentials.Location(45.4012, -75.6512);
            markAs = OpenMarkAs(detail, "Mark as Delivered");
            WaitFor(() => Text(markAs, "You appear to be at the correct location") != null);
            // A wrong code is tried first so both the mismatch and the match messages are checked.
            Scan(markAs, "NOPE-1");
            WaitFor(() => Text(markAs, "Barcode mismatch: NOPE-1") != null);
            Scan(markAs, (string)order["TrackingNumber"]);
            WaitFor(() => Text(markAs, "Barcode matches this order: " + order["TrackingNumber"]) != null);

            // An empty contact makes the "Delivered to" check refuse the submit.
            Tap(() => markAs.FindByName<Entry>("ContactEntry").Text = "");
            int mark = DeviceState.Records.Count;
            TapOn(markAs, "Mark as Delivered");
            WaitFor(() => Recorded(mark, "alert: DalraBex Mobile | The \"Delivered to\" field is required."));
            Assert.True(OnMain(() => CurrentPage == markAs));
            // No sync has run, and the refused submit changed nothing, so the server still shows
            // status 2.
            Assert.Equal(2, (int)ServerOrder(id)["Status"]);
            Back();
        }

        /// <summary>The user taps Mark As on the order's detail page; returns the Mark As page with this title.</summary>
        static MarkAs OpenMarkAs(OrderDetail detail, string title)
        {
            TapOn(detail, "Mark As");
            var markAs = Wait<MarkAs>();
            Assert.Equal(title, OnMain(() => markAs.Title));
            return markAs;
        }

        /// <summary>
        /// Polls until the current page is of type T, then reads it on the main thread, where UI
        /// state is touched.
        /// </summary>
        static T Wait<T>() where T : Page
        {
            WaitFor(() => CurrentPage is T);
            return OnMain(() => (T)CurrentPage);
        }

        /// <summary>Collect Signature: the user draws (or clears) on the pad and taps Save Signature.</summary>
        static void Sign(MarkAs markAs, Action<SignaturePad.Forms.SignaturePadView> draw)
        {
            TapOn(markAs, "Collect Signature");
            // Qualified as Common.SignaturePad because SignaturePad alone names the pad library's
            // namespace used just below.
            var page = Wait<Common.SignaturePad>();
            Tap(() => draw(page.FindByName<SignaturePad.Forms.SignaturePadView>("SigPad")));
            TapOn(page, "Save Signature");
            WaitFor(() => CurrentPage == markAs);
        }

        /// <summary>
        /// Reads the stored delivery signature for the order; the tests treat null as no signature.
        /// </summary>
        static OrderImage Signature(Guid id) => App.Database.GetImageAsync(id, OrderImage.ImageType.Signature, OrderImage.SignatureType.Delivery).Result;

        /// <summary>Verify Barcode: the scanner opens and the user scans this text.</summary>
        static void Scan(MarkAs markAs, string text)
        {
            TapOn(markAs, "Verify Barcode");
            var scanner = Wait<ZXing.Net.Mobile.Forms.ZXingScannerPage>();
            // Hands the scanner page a CODE_128 result with this text, as if it had been scanned.
            OnMain(() => { scanner.Scan(text, ZXing.BarcodeFormat.CODE_128); return true; });
            WaitFor(() => CurrentPage == markAs);
        }

        /// <summary>What the user takes with the camera or picks from the gallery next.</summary>
        static void MediaGallery(byte[] picture) => NativeMedia.MediaGallery.NextResult = picture;

        /// <summary>
        /// Draws a sky-blue image with a circle at the given size and encodes it as a JPEG at
        /// quality 90, used as the camera or gallery result.
        /// </summary>
        static byte[] Jpeg(int width, int height)
        {
            using var bitmap = new SKBitmap(width, height);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.SkyBlue);
                canvas.DrawCircle(width / 2, height / 2, width / 3, new SKPaint { Color = SKColors.OrangeRed });
            }
            return SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
        }
    }
}
