// Stand-in for Xamarin.CommunityToolkit (not served by the package registry): only the members this app uses.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        public static void Init() { }
    }
}

namespace Xamarin.CommunityToolkit.UI.Views
{
    // The app only imports this namespace; an internal type makes it exist without adding names to the importing files.
    static class NamespaceMarker { }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class ColorExtension
    {
        public static Color WithAlpha(this Color baseColor, double newAlpha) => new Color(baseColor.R, baseColor.G, baseColor.B, newAlpha);

        public static bool IsDarkForTheEye(this Color c) => c.GetByteRed() * 0.299 + c.GetByteGreen() * 0.587 + c.GetByteBlue() * 0.114 <= 186;

        public static Color ToInverseColor(this Color baseColor) => Color.FromRgb(1 - baseColor.R, 1 - baseColor.G, 1 - baseColor.B);

        public static byte GetByteRed(this Color c) => ToByte(c.R * 255);
        public static byte GetByteGreen(this Color c) => ToByte(c.G * 255);
        public static byte GetByteBlue(this Color c) => ToByte(c.B * 255);
        public static byte GetByteAlpha(this Color c) => ToByte(c.A * 255);

        static byte ToByte(double value) => (byte)Math.Round(Math.Max(0, Math.Min(255, value)));
    }

    public static class VisualElementExtension
    {
        /// <summary>Records the toast with the device ("toast: message") and completes at once.</summary>
        public static Task DisplayToastAsync(this VisualElement element, string message, int durationMilliseconds = 3000)
        {
            Android.DeviceStore.Record("toast", message);
            return Task.CompletedTask;
        }
    }
}
