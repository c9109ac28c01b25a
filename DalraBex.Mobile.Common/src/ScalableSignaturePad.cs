/*
 * Extends the signature pad with themed colors and rescales an existing drawing when the screen
 * width changes, such as on rotation. OnSizeAllocated compares the current display width, in
 * device-independent units, with the width kept in _SigPadLastWidth. It then stretches or shrinks
 * the X coordinate of every point according to the reported orientation. The stored width is
 * updated after each later valid allocation, whether or not the rescale succeeds, and change
 * notifications are marshalled to the main thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DalraBex.Mobile.Common.Logging;
using SignaturePad.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class ScalableSignaturePad : SignaturePadView
    {
        /// <summary>
        /// -1 marks that no allocation has been seen yet; after that it holds the display width
        /// from the previous valid allocation.
        /// </summary>
        double _SigPadLastWidth = -1;

        public ScalableSignaturePad()
        {
            this.BackgroundColor = App.Colors.BaseWhite.ToThemeBackColor();
            this.StrokeColor = App.Font.Colors.Black.ToThemeFontColor(this.BackgroundColor);
            this.SignatureLineColor = App.Font.Colors.DarkGray.ToThemeFontColor(this.BackgroundColor);
            this.PromptTextColor = App.Font.Colors.DarkGray.ToThemeFontColor(this.BackgroundColor);
            this.CaptionTextColor = App.Font.Colors.DarkGray.ToThemeFontColor(this.BackgroundColor);
            this.ClearTextColor = App.Font.Colors.VibrantBlue.ToThemeFontColor(this.BackgroundColor);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Uses the whole display width (pixels divided by density), not the width passed in,
            // so only a change of screen width triggers rescaling.
            double currentWidth = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;

            // Negative sizes skip tracking and rescaling, but the base call below still runs.
            if (width >= 0 && height >= 0)
            {
                if (_SigPadLastWidth == -1)
                {
                    _SigPadLastWidth = currentWidth;
                }
                else
                {
                    try
                    {
                        // Try to resize drawings - if we ran into any problems, don't worry about it and don't rethrow. 
                        // We don't want space sigs rotated 90 degrees to blow up the app, no matter what else happens.
                        try
                        {
                            // Don't do anything if there's no drawing in the sigpad
                            if (!this.IsBlank)
                            {
                                // Always at most 1: for example, widths 360 and 640 give 360 / 640
                                // = 0.5625 in either order.
                                double scaleFactor = Math.Min(_SigPadLastWidth, currentWidth) / Math.Max(_SigPadLastWidth, currentWidth);

                                if (scaleFactor != 1)
                                {
                                    List<Point> points = new List<Point>();

                                    switch (DeviceDisplay.MainDisplayInfo.Orientation)
                                    {
                                        // In portrait, X is multiplied by the factor, so X = 640
                                        // with factor 0.5625 becomes 360.
                                        case DisplayOrientation.Portrait:
                                            // X of each point needs to be scaled
                                            foreach (Point point in this.Points)
                                            {
                                                points.Add(new Point(point.X * scaleFactor, point.Y));
                                            }
                                            break;
                                        case DisplayOrientation.Landscape:
                                            // X of each point needs to be scaled
                                            foreach (Point point in this.Points)
                                            {
                                                // In landscape, X is divided instead, so X = 360
                                                // with factor 0.5625 becomes 640.
                                                points.Add(new Point(point.X / scaleFactor, point.Y));
                                            }
                                            break;
                                        // Other orientations keep the points as they are.
                                        default:
                                            points.AddRange(this.Points);
                                            break;
                                    }

                                    // Assigning a new list replaces the whole drawing; in the
                                    // default branch it re-sets the same points.
                                    this.Points = points;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            new ErrorLog(ex).Send();
                        }
                    }
                    finally
                    {
                        // Runs even if rescaling threw, so the next comparison is always made
                        // against the latest width.
                        _SigPadLastWidth = currentWidth;
                    }
                }
            }

            base.OnSizeAllocated(width, height);
        }

        /// <summary>
        /// Off the main thread, the base notification is dispatched with
        /// MainThread.InvokeOnMainThreadAsync; exceptions are sent to ErrorLog and not rethrown.
        /// </summary>
        protected override async void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            try
            {
                if (MainThread.IsMainThread)
                {
                    base.OnPropertyChanged(propertyName);
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(() => base.OnPropertyChanged(propertyName));
                }
            }
            catch (Exception ex)
            {
                await new ErrorLog(ex).SendAsync();
            }
        }
    }
}
