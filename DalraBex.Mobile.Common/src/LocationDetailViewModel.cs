/*
 * Backs the location detail screen with label texts and show/hide flags read from the one Location
 * given to the constructor, plus a command that copies address text. Each text property and its
 * Has flag read the same field, so a label and its visibility cannot disagree, and a null Location
 * makes every text null and every flag false.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    /// <summary>
    /// Location detail screen state; every value is derived from Location and is null-tolerant.
    /// </summary>
    public class LocationDetailViewModel : BaseViewModel
    {
        #region Properties..

        /// <summary>
        /// Get-only and assigned only in the constructor, so every derived property is recomputed
        /// from it on each read.
        /// </summary>
        public Location Location { get; }

        public string LocationCompanyNameLabelText => this.Location?.Company;

        /// <summary>
        /// Whitespace counts as absent: a Company of "  " yields that text but a false flag.
        /// </summary>
        public bool LocationHasCompanyName => !string.IsNullOrWhiteSpace(this.Location?.Company);

        public string LocationContactNameLabelText => this.Location?.Contact;

        public bool LocationHasContactName => !string.IsNullOrWhiteSpace(this.Location?.Contact);

        public string LocationPhoneLabelText => this.Location?.Phone;

        public bool LocationHasPhone => !string.IsNullOrWhiteSpace(this.Location?.Phone);

        public string LocationEmailLabelText => this.Location?.Email;

        public bool LocationHasEmail => !string.IsNullOrWhiteSpace(this.Location?.Email);

        public string LocationAddress1LabelText => this.Location?.Address1;

        public bool LocationHasAddress1 => !string.IsNullOrWhiteSpace(this.Location?.Address1);

        public string LocationAddress2LabelText => this.Location?.Address2;

        public bool LocationHasAddress2 => !string.IsNullOrWhiteSpace(this.Location?.Address2);

        /// <summary>
        /// Locality has no matching Has flag, unlike the other address lines.
        /// </summary>
        public string LocationCityStateZipLabelText => this.Location?.Locality;

        public string LocationCountryLabelText => this.Location?.Country;

        public bool LocationHasCountry => !string.IsNullOrWhiteSpace(this.Location?.Country);

        /// <summary>
        /// Built by ToAddressStringPrimaryBlock; null when Location is null.
        /// </summary>
        public string LocationAddressToCopy => this.Location?.ToAddressStringPrimaryBlock();

        /// <summary>
        /// With no comments a grey italic placeholder is shown, as on the order detail screen.
        /// </summary>
        public FormattedString LocationCommentsLabelText => string.IsNullOrWhiteSpace(this.Location?.Comments)
            ? new FormattedString { Spans = { new Span { FontAttributes = FontAttributes.Italic, FontSize = 13, TextColor = App.Font.Colors.LightGray, Text = " No comments available" } } }
            : new FormattedString { Spans = { new Span { FontSize = 13, Text = this.Location.Comments } } };

        /// <summary>
        /// Same as OrderDetailViewModel.CommandCopyAddress: the parameter is copied on the main
        /// thread and a toast confirms it; any failure is swallowed.
        /// </summary>
        public Command CommandCopyAddress => new Command(
            async (text) => await MainThread.InvokeOnMainThreadAsync(
                async () =>
                {
                    // The toast sits inside the try, so it appears only after SetTextAsync
                    // completes without throwing.
                    try
                    {
                        // A null command parameter passes null rather than throwing here.
                        await Clipboard.SetTextAsync(text?.ToString());
                        App.DisplayToast("Address copied to clipboard.");
                    }
                    catch
                    {
                    }
                }));

        #endregion

        /// <summary>
        /// The location may be null; every property above tolerates it.
        /// </summary>
        public LocationDetailViewModel(Location location) : base() => this.Location = location;
    }
}
