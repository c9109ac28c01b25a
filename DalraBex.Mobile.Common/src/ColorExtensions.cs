/*
 * Converts colors to dark-theme variants for Xamarin.Forms views. The ToTheme methods return the
 * input unchanged unless App.IsDarkTheme is set, and otherwise send it to the font or element
 * conversion. Both conversions invert some grays, scale saturation and luminosity in HSL by the
 * constants below, then clamp luminosity into a fixed band, so element colors end up dark and font
 * colors light. Each result is kept in one of two static hashtables keyed by the input color, so a
 * color is converted once per role for the life of the process.
 */
namespace DalraBex.Mobile.Common
{
    using System.Collections;
    using Xamarin.CommunityToolkit.Extensions;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public static class ColorExtensions
    {
        /// <summary>
        /// Maps each input color to its element result; entries are added in the finally blocks
        /// below and never removed.
        /// </summary>
        private static readonly Hashtable _cacheElement = new Hashtable();
        private static readonly Hashtable _cacheFont = new Hashtable();

        public enum ColorModel
        {
            HSL,
            HSV
        };

        #region --- THEME-UI  INVERSION CONSTS ---

        public const ColorModel DARK_THEME_COLOR_ADJUSTMENT_MODEL = ColorModel.HSL;

        public const double ELEMENT_BRIGHTNESS_DARK = 0.118;
        public const double ELEMENT_LUMINOSITY_MIN_DARK = 0.056;
        public const double ELEMENT_LUMINOSITY_MAX_DARK = 0.336;
        public const double ELEMENT_LUMINOSITY_MULTIPLIER_DARK = -0.0;
        public const double ELEMENT_SATURATION_MULTIPLIER_DARK = -0.504;

        public const double FONT_BRIGHTNESS_DARK = 0.882;
        public const double FONT_LUMINOSITY_MIN_DARK = 0.560;
        public const double FONT_LUMINOSITY_MAX_DARK = 0.950;
        public const double FONT_LUMINOSITY_MULTIPLIER_DARK = -0.04;
        public const double FONT_SATURATION_MULTIPLIER_DARK = -0.20;

        #endregion

        public static Color ToThemeBackColor(this Color backColor)
        {
            return App.IsDarkTheme
                ? backColor.ToDarkThemeElementColor()
                : backColor;
        }

        public static Color ToThemeFontColor(this Color fontColor)
        {
            return App.IsDarkTheme
                ? fontColor.ToDarkThemeFontColor()
                : fontColor;
        }

        /// <summary>
        /// Gets the given fontColor as is, or its dark theme variant when the dark theme is on and the back color is transparent, not initialized or dark
        /// </summary>
        public static Color ToThemeFontColor(this Color fontColor, Color backColor)
        {
            // A <= 0 also matches the -1 alpha of an unset back color.
            return (App.IsDarkTheme && (backColor.A <= 0 || !backColor.IsInitialized() || backColor.IsDarkForTheEye()))
                ? fontColor.ToDarkThemeFontColor()
                : fontColor;
        }

        public static Color ToDarkThemeFontColor(this Color color)
        {
            if (color == Color.Transparent)
                return color;
            else if (!color.IsInitialized())
                return App.Font.Colors.White;
            else if (_cacheFont.Contains(color))
                return (Color)_cacheFont[color];

            Color ret = color;

            try
            {
                // Dark grays are inverted first so text becomes light before the HSL scaling and
                // clamping.
                if (ret.IsGrayscale() && ret.IsDarkForTheEye())
                    ret = ret.ToInverseColor();

                // For a non-gray color with saturation 0.5 and luminosity 0.4, this gives
                // saturation 0.4 and luminosity 0.384, which the next clamp raises to 0.56.
                ret = Color.FromHsla(
                     ret.Hue,
                     ret.IsGrayscale() ? ret.Saturation : ret.Saturation + (ret.Saturation * FONT_SATURATION_MULTIPLIER_DARK),
                     ret.Luminosity + (ret.Luminosity * FONT_LUMINOSITY_MULTIPLIER_DARK),
                     ret.A);

                if (ret.Luminosity < FONT_LUMINOSITY_MIN_DARK)
                    ret = ret.WithLuminosity(FONT_LUMINOSITY_MIN_DARK);

                if (ret.Luminosity > FONT_LUMINOSITY_MAX_DARK)
                    ret = ret.WithLuminosity(FONT_LUMINOSITY_MAX_DARK);
            }
            finally
            {
                // The key is the original color, not ret, so later calls with the same input
                // return from the cache check above.
                if (!_cacheFont.Contains(color))
                {
                    _cacheFont.Add(color, ret);
                }
            }

            return ret;
        }

        public static Color ToDarkThemeElementColor(this Color color)
        {
            if (color == Color.Transparent)
                return color;
            else if (color == App.Colors.White)
                return App.Colors.Black;
            else if (color == App.Colors.BaseWhite)
                return App.Colors.BaseBlack;
            else if (_cacheElement.Contains(color))
                return (Color)_cacheElement[color];

            Color ret = color;

            try
            {
                // An unset color is converted starting from the base black; only White and
                // BaseWhite have direct mappings above.
                if (!ret.IsInitialized())
                    ret = App.Colors.BaseBlack;

                if (ret.IsGrayscale() && !ret.IsDarkForTheEye())
                    ret = ret.ToInverseColor();

                // The luminosity multiplier is zero, so only saturation changes here: saturation
                // 0.8 and luminosity 0.6 become about 0.397 and 0.6, and the clamp then lowers
                // luminosity to 0.336.
                ret = Color.FromHsla(
                     ret.Hue,
                     ret.IsGrayscale() ? ret.Saturation : ret.Saturation + (ret.Saturation * ELEMENT_SATURATION_MULTIPLIER_DARK),
                     ret.Luminosity + (ret.Luminosity * ELEMENT_LUMINOSITY_MULTIPLIER_DARK),
                     ret.A);

                if (ret.Luminosity < ELEMENT_LUMINOSITY_MIN_DARK)
                    ret = ret.WithLuminosity(ELEMENT_LUMINOSITY_MIN_DARK);

                if (ret.Luminosity > ELEMENT_LUMINOSITY_MAX_DARK)
                    ret = ret.WithLuminosity(ELEMENT_LUMINOSITY_MAX_DARK);
            }
            finally
            {
                if (!_cacheElement.Contains(color))
                {
                    _cacheElement.Add(color, ret);
                }
            }

            return ret;
        }

        /// <summary>
        /// True for equal R, G and B channels or zero saturation; the unset color is excluded, so
        /// it is never treated as gray and inverted.
        /// </summary>
        public static bool IsGrayscale(this Color color)
        {
            return IsInitialized(color)
                && (color.R == color.G && color.R == color.B || color.Saturation == 0);
        }

        public static bool IsInitialized(this Color color)
        {
            // Channels of -1 mark Xamarin.Forms' Color.Default; a color counts as unset only when
            // all seven values, saturation included, are -1.
            return !(color.R == -1 && color.G == -1 && color.B == -1 && color.A == -1 && color.Hue == -1 && color.Luminosity == -1)
                || color.Saturation != -1;
        }
    }
}
