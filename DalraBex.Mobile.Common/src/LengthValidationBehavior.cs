/*
 * Keeps an Entry's text at or under MaxLength characters: attaching subscribes to TextChanged,
 * detaching unsubscribes, and an edit that makes the text too long is rolled back to the text
 * before it.
 */
using Xamarin.Forms;

namespace DalraBex.Mobile.Common
{
    public class LengthValidationBehavior : Behavior<Entry>
    {
        public int MaxLength { get; set; }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.TextChanged += OnEntryTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.TextChanged -= OnEntryTextChanged;
        }

        void OnEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            Entry sendingEntry = (Entry)sender;
            var length = sendingEntry.Text?.Length;

            if (length > this.MaxLength)
            {
                // Unhooking first keeps the rollback assignment from re-entering this handler; a
                // null Text gives a null length, which compares false, so it is let through.
                sendingEntry.TextChanged -= OnEntryTextChanged;
                sendingEntry.Text = e.OldTextValue;
                sendingEntry.TextChanged += OnEntryTextChanged;
            }
        }

    }
}
