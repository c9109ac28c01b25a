/*
 * Carries one App.Setting change with its old and new values, boxed as object so any setting type
 * fits.
 */
namespace DalraBex.Mobile.Common {
	public class SettingChangedEventArgs {
		public App.Setting Setting { get; private set; }
		public object OldValue { get; private set; }
		public object NewValue { get; private set; }

		public SettingChangedEventArgs(App.Setting setting, object oldValue, object newValue) {
			this.Setting = setting;
			this.OldValue = oldValue;
			this.NewValue = newValue;
		}
	}
}
