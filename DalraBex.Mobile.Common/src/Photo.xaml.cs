/*
 * Lets the user attach one photo to an order, either taken with the camera or picked from the
 * gallery, resized and then stored in the local database. In the mark-as contexts, the page first
 * loads any delivery or collection image already stored for the first order and offers it for
 * keeping. Both tap handlers fill the shared Image property through GetOrderImageAsync and set the
 * view model's flags. Save then stores Image and Cancel deletes it. The back button is hidden
 * whenever an image is pending.
 */
using DalraBex.Mobile.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using NativeMedia;
namespace DalraBex.Mobile.Common
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Photo : ThemedContentPage, IOrderContextSingle, IOrderContextMultiple
	{
		/// <summary>
		/// The pending image shared by every handler. Null means nothing is selected, and Save and
		/// Cancel act on whatever it holds.
		/// </summary>
		public OrderImage Image { get; private set; }
		protected PhotoViewModel ViewModel
		{
			// The cast holds because the constructor assigns a PhotoViewModel before any handler
			// can run.
			get { return (PhotoViewModel)BindingContext; }
		}
		public ImageContext PhotoContext { get; }
		public DataSource.OrderContext DataContext { get; }
		public Order Order
		{
			// Null when Orders is empty. Only this first order's ID is used, both for the lookup
			// in OnAppearing and for new images.
			get { return Orders?.FirstOrDefault(); }
		}
		public IEnumerable<Order> Orders { get; }
		/// <summary>
		/// Wraps the single order in a one-item list so both constructors share the same setup.
		/// </summary>
		public Photo(DataSource.OrderContext orderContext, ImageContext imageContext, Order order) : this(orderContext, imageContext, new List<Order>() { order })
		{ }
		public Photo(DataSource.OrderContext context, ImageContext imageContext, IEnumerable<Order> orders)
		{
			InitializeComponent();
			BindingContext = new PhotoViewModel();
			DataContext = context;
			Orders = orders;
			PhotoContext = imageContext;
			var cameraTapGesture = new TapGestureRecognizer();
			cameraTapGesture.Tapped += CameraTapGesture_Tapped;
			CameraButton.GestureRecognizers.Add(cameraTapGesture);
			var galleryTapGesture = new TapGestureRecognizer();
			galleryTapGesture.Tapped += GalleryTapGesture_Tapped;
			GalleryButton.GestureRecognizers.Add(galleryTapGesture);
		}
		protected override async void OnAppearing()
		{
			base.OnAppearing();
			try
			{
				// The Image == null check keeps a later appearance from replacing an image the
				// user has just captured or loaded. The order detail context never looks up a
				// stored image.
				if (Image == null && PhotoContext != ImageContext.OrderDetail && Order != null)
				{
					Image = await App.Database.GetImageForMarkAsAsync(Order.ID,
						PhotoContext == ImageContext.MarkAsDelivered ? OrderImage.SignatureType.Delivery : OrderImage.SignatureType.Collection);
					if (Image != null)
					{
						NavigationPage.SetHasBackButton(this, false);
						// The image is already stored, so the attach button reads "Keep" instead
						// of "Attach".
						ViewModel.AttachButtonText = "Keep";
						// The factory lambda creates a fresh MemoryStream over the same bytes each
						// time the image source is read.
						ViewModel.SelectedImage = ImageSource.FromStream(() => new MemoryStream(Image.Data));
						ViewModel.VerifyLayoutVisible = true;
						ViewModel.EnableButtons = true;
						ViewModel.ActivityIndicatorVisible = false;
					}
					else NavigationPage.SetHasBackButton(this, true);
				}
				else NavigationPage.SetHasBackButton(this, true);
			}
			catch (Exception ex)
			{
				await new ErrorLog(ex, "Photo.OnAppearing threw an exception.").SendAsync(true);
			}
		}
		async void CameraTapGesture_Tapped(object sender, EventArgs e)
		{
			// Ignores the tap when EventDelay.CanInvoke returns false.
			if (!EventDelay.CanInvoke()) return;
			if (!MediaGallery.CheckCapturePhotoSupport())
			{
				await DisplayAlert("Error", "No camera is available on this device.", "OK");
				await this.TryPopAsync();
				return;
			}
			if (await App.GetPermission<Permissions.Camera>())
			{
				IMediaFile cameraImage = null;
				try
				{
					// A null result skips processing; the finally block still restores the
					// controls.
					cameraImage = await MediaGallery.CapturePhotoAsync();
					if (cameraImage != null)
					{
						Image = await GetOrderImageAsync(cameraImage);
						if (Image != null)
						{
							// These flags are set back by the finally block as soon as the try
							// block ends.
							ViewModel.EnableButtons = false;
							ViewModel.ActivityIndicatorVisible = true;
							ViewModel.VerifyLayoutVisible = true;
							ViewModel.SelectedImage = ImageSource.FromStream(() => new MemoryStream(Image.Data));
						}
						else await DisplayAlert("Error", "Unable to load the image from disk. If this issue persists, restart this device and try again.", "OK");
					}
				}
				catch (Xamarin.Essentials.PermissionException)
				{
					Image = null;
					ViewModel.SelectedImage = null;
					await DisplayAlert("DalraBex Mobile", "You have not allowed DalraBex Mobile to access your camera or storage.", "OK");
					await this.TryPopAsync();
				}
				catch (Exception ex)
				{
					Image = null;
					ViewModel.SelectedImage = null;
					await new ErrorLog(ex).SendAsync(true);
					await DisplayAlert("Error", $"There was an error loading the image: {ex.Message}", "OK");
				}
				finally
				{
					// The back button and the preview are shown only while no image is pending.
					// Opacity 0 hides any leftover preview.
					var noImage = Image == null;
					NavigationPage.SetHasBackButton(this, noImage);
					ViewModel.SelectedImageOpacity = noImage ? 0 : 1;
					ViewModel.VerifyLayoutVisible = !noImage;
					ViewModel.ActivityIndicatorVisible = false;
					// The camera path always re-enables the buttons, unlike the gallery path,
					// which enables them only when an image exists.
					ViewModel.EnableButtons = true;
					// The media file is disposed on every path; the null-conditional call covers a
					// cancelled capture.
					cameraImage?.Dispose();
				}
			}
			else
			{
				await DisplayAlert("DalraBex Mobile", "You have not allowed DalraBex Mobile to access your camera or storage.", "OK");
				await this.TryPopAsync();
			}
		}
		async void GalleryTapGesture_Tapped(object sender, EventArgs e)
		{
			if (!EventDelay.CanInvoke()) return;
			if (await App.GetPermission<Permissions.StorageRead>() && await App.GetPermission<Permissions.StorageWrite>())
			{
				IMediaFile galleryImage = null;
				try
				{
					// On iOS the toolbar item colour is set to blue while the picker is open, and
					// the finally block restores the shell colour.
					if (Device.RuntimePlatform == Device.iOS)
						App.UserInterfaceService.SetToolBarItemColor(App.Colors.iOS.Blue);
					// Requests at most one image file.
					var galleryResult = await MediaGallery.PickAsync(1, MediaFileType.Image);
					if (galleryResult.Files != null)
					{
						// Takes the first file when the result contains any; otherwise
						// galleryImage stays null and nothing is loaded.
						if (galleryResult.Files.Count() > 0) galleryImage = galleryResult.Files.First();
						if (galleryImage != null)
						{
							Image = await GetOrderImageAsync(galleryImage);
							if (Image != null)
							{
								ViewModel.EnableButtons = false;
								ViewModel.ActivityIndicatorVisible = true;
								ViewModel.VerifyLayoutVisible = true;
								ViewModel.SelectedImage = ImageSource.FromStream(() => new MemoryStream(Image.Data));
							}
							else await DisplayAlert("Error", "Unable to load the image from disk. If this issue persists, restart this device and try again.", "OK");
						}
					}
				}
				catch (Xamarin.Essentials.PermissionException)
				{
					Image = null;
					ViewModel.SelectedImage = null;
					await DisplayAlert("DalraBex Mobile", "You have not allowed DalraBex Mobile to access your stored photos.", "OK");
					await this.TryPopAsync();
				}
				catch (Exception ex)
				{
					Image = null;
					ViewModel.SelectedImage = null;
					await new ErrorLog(ex).SendAsync(true);
					await DisplayAlert("Error", $"There was an error loading the image: {ex.Message}", "OK");
				}
				finally
				{
					if (Device.RuntimePlatform == Device.iOS)
						App.UserInterfaceService.SetToolBarItemColor(App.Colors.Shell.ToolbarItemColor);
					var noImage = Image == null;
					NavigationPage.SetHasBackButton(this, noImage);
					ViewModel.SelectedImageOpacity = noImage ? 0 : 1;
					ViewModel.VerifyLayoutVisible = !noImage;
					ViewModel.ActivityIndicatorVisible = false;
					// The buttons are enabled only when an image is pending.
					ViewModel.EnableButtons = !noImage;
					galleryImage?.Dispose();
				}
			}
			else
			{
				await DisplayAlert("DalraBex Mobile", "You have not allowed DalraBex Mobile to access your stored photos.", "OK");
				await this.TryPopAsync();
			}
		}
		async System.Threading.Tasks.Task<OrderImage> GetOrderImageAsync(IMediaFile file)
		{
			try
			{
				var result = new OrderImage();
				result.ID = Guid.NewGuid();
				// Photos added from the order's details are marked ClientChanged and given the
				// OrderDetail source. Every other context uses MarkAs.
				result.ImgSource = PhotoContext == ImageContext.OrderDetail ? OrderImage.ImageSource.OrderDetail : OrderImage.ImageSource.MarkAs;
				result.ImgType = OrderImage.ImageType.Photo;
				// Every context except MarkAsDelivered, including OrderDetail, gets the Collection
				// signature type.
				result.SigType = PhotoContext == ImageContext.MarkAsDelivered ? OrderImage.SignatureType.Delivery : OrderImage.SignatureType.Collection;
				// Throws NullReferenceException when there is no order, which the catch below
				// turns into a null result.
				result.OrderID = Order.ID;
				result.Timestamp = DateTime.UtcNow;
				result.ClientChanged = PhotoContext == ImageContext.OrderDetail;
				// Resized through the platform image service to fit within 800 by 800. If Data
				// comes back null, FileSize is 0 and Save reports it as an out-of-memory error.
				result.Data = await DependencyService.Get<IImageService>().ResizeImageAsync(file, 800, 800);
				result.FileSize = result.Data == null ? 0 : result.Data.Length;
				return result;
			}
			catch (NullReferenceException)
			{
				// A null return makes the callers show the "Unable to load the image" alert.
				return null;
			}
		}
		async void CancelButton_Clicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke())
			{
				NavigationPage.SetHasBackButton(this, true);
				ViewModel.AttachButtonText = "Attach";
				ViewModel.SelectedImage = null;
				ViewModel.ActivityIndicatorVisible = false;
				ViewModel.VerifyLayoutVisible = false;
				// Temporary image files are removed before the database delete. That delete also
				// removes a stored image that was loaded in OnAppearing.
				DependencyService.Get<IFileService>().CleanTempImages();
				if (Image != null)
					await App.Database.DeleteAsync(Image);
			}
		}
		async void SaveButton_Clicked(object sender, EventArgs e)
		{
			if (EventDelay.CanInvoke())
			{
				try
				{
					ViewModel.EnableButtons = false;
					// 204800 bytes is 200 × 1024, the 200 KB limit named in the alert.
					if (Image.FileSize > 204800)
						await DisplayAlert("Error", "File size cannot be larger than 200 KB", "OK");
					else if (Image.Data == null)
						await DisplayAlert("Error", "There was an error resizing the photo: Out of memory.", "OK");
					else
					{
						// The image is stored first; temporary files are cleaned only after that
						// succeeds.
						await App.Database.InsertOrReplaceOrderImageAsync(Image);
						DependencyService.Get<IFileService>().CleanTempImages();
						// Only photos added from the order details request a synchronization here.
						if (PhotoContext == ImageContext.OrderDetail)
							App.RequestSynchronization(true, true, true);
						await this.TryPopAsync();
					}
				}
				catch (Exception ex)
				{
					await DisplayAlert("Error", $"An error occurred while saving the image: {ex.Message}", "OK");
				}
				finally
				{
					// The buttons are re-enabled after every outcome, including after the page has
					// been popped.
					ViewModel.EnableButtons = true;
				}
			}
		}
		/// <summary>
		/// OrderDetail selects the detail image source and ClientChanged. The other three values
		/// are treated as mark-as contexts, with Undefined acting like MarkAsCollected.
		/// </summary>
		public enum ImageContext { Undefined, OrderDetail, MarkAsCollected, MarkAsDelivered }
	}
}
