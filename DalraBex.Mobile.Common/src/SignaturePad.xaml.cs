/*
 * Captures a handwritten signature for one or more orders and keeps its stroke points in the
 * shared Database.Signatures dictionary, keyed by order ID and signature type. It also writes a
 * PNG of the signature to the app database when the page disappears. The constructor adds an entry
 * for each order that lacks one, and the loaded handler restores earlier points, stretching X when
 * the orientation has changed. The stroke and clear handlers keep _SignaturePoints current, and
 * the size handler resets the pad height when the orientation changes. OnDisappearing either wipes
 * stored points and deletes saved images when the pad is blank, or renders, resizes and inserts or
 * updates one image per order.
 */
using DevExpress.XamarinForms.Editors;
using DevExpress.XamarinForms.Navigation;
using DalraBex.Mobile.Common;
using SignaturePad.Forms;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using static DalraBex.Mobile.Common.DataSource;

namespace DalraBex.Mobile.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignaturePad : ThemedContentPage, IOrderContextSingle, IOrderContextMultiple
    {
        /// <summary>
        /// Width handed to the image service when the rendered PNG is resized.
        /// </summary>
        private int _SigPadTargetWidth => 300;
        /// <summary>
        /// Starts as Unknown so the first OnSizeChanged always sets the pad height; the value is
        /// later saved as the signature's OriginalOrientation.
        /// </summary>
        private DisplayOrientation _LastOrientation = DisplayOrientation.Unknown;
        /// <summary>
        /// Latest copy of the pad's points, refreshed after every stroke, clear and load; this list
        /// is what gets stored in Database.Signatures when the page closes.
        /// </summary>
        private List<Point> _SignaturePoints = new List<Point>();

        /// <summary>
        /// Stored strokes for one order and signature type, plus the geometry at capture time; -1
        /// and Unknown mean no geometry was recorded, so loading shows the points unscaled.
        /// </summary>
        public class Signature
        {
            public IEnumerable<Point> Points { get; set; }
            public Guid OrderID { get; set; }
            public OrderImage.SignatureType Type { get; set; }
            public double OriginalHeight { get; set; } = -1;
            public double OriginalWidth { get; set; } = -1;
            public DisplayOrientation OriginalOrientation { get; set; } = DisplayOrientation.Unknown;
        }
        /// <summary>
        /// Replaced by the dictionary entry once the pad has loaded.
        /// </summary>
        private Signature _CurrentSignature = new Signature();
        /// <summary>
        /// Both flags read IsBlank at call time, so they are always opposites and any test that
        /// combines them reduces to whether the pad is blank.
        /// </summary>
        private bool _SignatureCaptured => !SigPad.IsBlank;
        private bool _SignatureCleared => SigPad.IsBlank;

        /// <summary>
        /// Each read of this property builds a new Command; the constructor reads it once.
        /// </summary>
        private System.Windows.Input.ICommand ClearCommand =>
            new Command(() =>
            {
                // The clear is skipped entirely when EventDelay.CanInvoke returns false.
                if (EventDelay.CanInvoke())
                {
                    SigPad.Clear();
                    // Refreshing the copy here means a later save sees the cleared pad rather than
                    // the old strokes.
                    _SignaturePoints = SigPad.Points?.ToList();
                }
            });

        /// <summary>
        /// Wraps the single order in a one-element list and delegates.
        /// </summary>
        public SignaturePad(DataSource.OrderContext context, Order order, OrderImage.SignatureType sigType)
            : this(context, new List<Order>() { order }, sigType)
        {
        }

        /// <summary>
        /// Null when Orders is null or empty.
        /// </summary>
        public Order Order => Orders?.FirstOrDefault();
        public IEnumerable<Order> Orders { get; }
        public DataSource.OrderContext DataContext { get; }
        public OrderImage.SignatureType SigType { get; }

        public SignaturePad(DataSource.OrderContext context, IEnumerable<Order> orders, OrderImage.SignatureType sigType)
        {
            InitializeComponent();
            BindingContext = App.MainViewModel;

            Orders = orders;
            SigType = sigType;

            DataContext = context;
            SigPad.ClearedCommand = ClearCommand;

            // An entry is added only when its key is missing, so points saved on an earlier visit
            // survive. New entries get the still-empty list this page started with.
            foreach (Order order in Orders)
            {
                // The key pairs order ID with signature type, so one order can hold a separate
                // entry for each type.
                if (!Database.Signatures.ContainsKey(new KeyValuePair<Guid, OrderImage.SignatureType>(order.ID, SigType)))
                {
                    var toAdd = new Signature
                    {
                        OrderID = order.ID,
                        Type = SigType,
                        Points = _SignaturePoints
                    };
                    Database.Signatures.Add(new KeyValuePair<Guid, OrderImage.SignatureType>(order.ID, SigType), toAdd);
                }
            }

            SigPad.StrokeCompleted += OnSignaturePadStrokeCompleted;
            SizeChanged += OnSizeChanged;
        }

        private void OnSignaturePadStrokeCompleted(object sender, EventArgs e)
        {
            _SignaturePoints = SigPad.Points?.ToList();
        }

        protected void OnSizeChanged(object sender, EventArgs e)
        {
            // Only an orientation change resizes the pad, so other size changes leave its height
            // alone.
            if (DeviceDisplay.MainDisplayInfo.Orientation != _LastOrientation)
            {
                try
                {
                    _LastOrientation = DeviceDisplay.MainDisplayInfo.Orientation;

                    // Example: a 1080x1920 display at density 3 gives aspectRatio 0.5625 and
                    // minDim 1080, so the height becomes 1080*0.5625/3 = 202.5 device-independent
                    // units.
                    double aspectRatio = Math.Min(DeviceDisplay.MainDisplayInfo.Width, DeviceDisplay.MainDisplayInfo.Height) / Math.Max(DeviceDisplay.MainDisplayInfo.Width, DeviceDisplay.MainDisplayInfo.Height);
                    var minDim = Math.Min(DeviceDisplay.MainDisplayInfo.Width, DeviceDisplay.MainDisplayInfo.Height);
                    var density = DeviceDisplay.MainDisplayInfo.Density;
                    SigPad.HeightRequest = minDim * aspectRatio / density;
                }
                catch (Exception ex)
                {
                    // Failures are logged and not shown to the user.
                    new DalraBex.Mobile.Common.Logging.ErrorLog(ex).Send(true);
                }
            }
        }

        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            // Saving does not happen here; it is done in OnDisappearing when the page leaves the
            // screen.
            if (EventDelay.CanInvoke())
            {
                await this.TryPopAsync();
            }
        }

        private async void OnSignaturePadLoaded(object sender, EventArgs e)
        {
            try
            {
                // Takes the first order that has an entry. Because the constructor adds an entry
                // for every order, this is normally the first order, and its points stand for the
                // whole group.
                var refOrder = Orders.FirstOrDefault(o => { var key = new KeyValuePair<Guid, OrderImage.SignatureType>(o.ID, SigType); return Database.Signatures.ContainsKey(key); });
                if (refOrder != null)
                {
                    var key = new KeyValuePair<Guid, OrderImage.SignatureType>(refOrder.ID, SigType);
                    _CurrentSignature = Database.Signatures[key];
                    SigPad.Points = _CurrentSignature.Points;

                    // Unknown means the entry was never saved with geometry, so the points are
                    // shown as stored.
                    if (_CurrentSignature.OriginalOrientation != DisplayOrientation.Unknown)
                    {
                        if (_CurrentSignature.OriginalOrientation != DeviceDisplay.MainDisplayInfo.Orientation)
                        {
                            var scaledPoints = new List<Point>();
                            // Only X is scaled, by the current width in dips over the captured
                            // width. Example: captured at 360 wide and now 640 wide gives a scaleX
                            // of about 1.78, so (100,50) becomes (177.8,50). An OriginalWidth of
                            // -1 makes scaleX negative, which skips scaling.
                            var scaleX = (DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density) / _CurrentSignature.OriginalWidth;

                            if (scaleX > 0)
                            {
                                foreach (var point in _CurrentSignature.Points)
                                    scaledPoints.Add(new Point(point.X * scaleX, point.Y));

                                SigPad.Points = scaledPoints;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                await new DalraBex.Mobile.Common.Logging.ErrorLog(ex).SendAsync(true);
                await DisplayAlert("Error", "An error occurred while loading the signature: " + ex.Message, "OK");
            }
            finally
            {
                // Runs even after an error, so the copy always matches what the pad now shows.
                _SignaturePoints = SigPad.Points?.ToList();
            }
        }

        protected override async void OnDisappearing()
        {
            try
            {
                if (Orders != null && Orders.Count() > 0)
                {
                    // True exactly when the pad is blank.
                    if (!_SignatureCaptured && _SignatureCleared)
                    {
                        foreach (var order in this.Orders)
                        {
                            var key = new KeyValuePair<Guid, OrderImage.SignatureType>(order.ID, SigType);
                            if (Database.Signatures.ContainsKey(key))
                            {
                                var sig = Database.Signatures[key];
                                // Entries are reset rather than removed, so the key is still there
                                // on the next visit.
                                sig.Points = new List<Point>();
                                sig.OriginalHeight = -1;
                                sig.OriginalWidth = -1;
                                sig.OriginalOrientation = DisplayOrientation.Unknown;
                            }
                        }

                        // Removes this type's stored signature images for every order on the page.
                        await App.Database.DeleteSignaturesFromOrders(Orders.Select(x => x.ID), SigType);
                        App.MainViewModel.IsSignatureCollected = false;
                    }
                    else
                    {
                        // Stays null if no stream comes back, and then no image is written in the
                        // loop below.
                        byte[] imageData = null;
                        // Ask image service to resize the signature.
                        try
                        {
                            using (var stream = await SigPad.GetImageStreamAsync(SignatureImageFormat.Png, Xamarin.Forms.Color.Black, Xamarin.Forms.Color.White))
                            {
                                if (stream != null)
                                {
                                    imageData = DependencyService.Get<IImageService>().ResizeSignature(stream, _SigPadTargetWidth);
                                }
                            }
                        }
                        catch
                        {
                            await DisplayAlert("Error", "An unexpected error occurred while collecting the signature. Please try again.", "OK");
                            // Returning here leaves every order unsaved.
                            return;
                        }

                        foreach (var order in this.Orders)
                        {
                            if (order != null)
                            {
                                var key = new KeyValuePair<Guid, OrderImage.SignatureType>(order.ID, SigType);

                                // An existing image is updated in place and keeps its ID;
                                // otherwise a new record with a fresh GUID is inserted.
                                var existingImage = await App.Database.GetImageAsync(order.ID, OrderImage.ImageType.Signature, SigType);
                                if (existingImage != null && imageData != null)
                                {
                                    if (_SignatureCaptured && !_SignatureCleared)
                                    {
                                        if (Database.Signatures.ContainsKey(key))
                                        {
                                            var s = Database.Signatures[key];
                                            s.Points = _SignaturePoints;
                                            // Height comes from the pad, but width comes from the
                                            // display in dips; only the width is used when the
                                            // points are rescaled on load.
                                            s.OriginalHeight = SigPad.Height;
                                            s.OriginalWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
                                            s.OriginalOrientation = _LastOrientation;
                                        }

                                        existingImage.ClientChanged = true;
                                        existingImage.Data = imageData;
                                        existingImage.FileSize = existingImage.Data.Length;
                                        existingImage.Timestamp = DateTime.UtcNow;
                                        await App.Database.InsertOrReplaceOrderImageAsync(existingImage);
                                        App.MainViewModel.IsSignatureCollected = true;
                                    }
                                }
                                else if (existingImage == null && _SignatureCaptured)
                                {
                                    if (Database.Signatures.ContainsKey(key))
                                    {
                                        var s = Database.Signatures[key];
                                        s.Points = _SignaturePoints;
                                        s.OriginalHeight = SigPad.Height;
                                        s.OriginalWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
                                        s.OriginalOrientation = _LastOrientation;
                                    }

                                    // The points are still stored even when rendering produced no
                                    // image data.
                                    if (imageData != null)
                                    {
                                        OrderImage orderImage = new OrderImage
                                        {
                                            ID = Guid.NewGuid(),
                                            OrderID = order.ID,
                                            ImgType = OrderImage.ImageType.Signature,
                                            SigType = SigType,
                                            ClientChanged = true,
                                            Data = imageData,
                                            Timestamp = DateTime.UtcNow,
                                            FileSize = imageData.Length
                                        };
                                        await App.Database.InsertOrReplaceOrderImageAsync(orderImage);
                                        App.MainViewModel.IsSignatureCollected = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the save path marks the signature as not collected.
                App.MainViewModel.IsSignatureCollected = false;
                await new DalraBex.Mobile.Common.Logging.ErrorLog(ex).SendAsync(true);
                await DisplayAlert("Error", "An error occurred while collecting the signature: " + ex.Message, "OK");
            }
        }
    }
}
