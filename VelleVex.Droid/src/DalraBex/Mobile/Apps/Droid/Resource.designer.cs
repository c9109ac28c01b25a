#pragma warning disable 1591

namespace DalraBex.Mobile.Apps.Droid {
	
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.1.0.5")]
	public partial class Resource {
		
		static Resource() {
			Android.Runtime.ResourceIdManager.UpdateIdValues();
		}

		/// <summary>
		///  Android Style Resources
		/// </summary>
		public partial class Style {
			
			static Style() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}


		public partial class Styleable {
			
			private Styleable() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7F130000
			public const int file_paths = 2131951616;
			
			// aapt resource value: 0x7F130001
			public const int file_provider_paths = 2131951617;
			
			// aapt resource value: 0x7F130002
			public const int image_share_filepaths = 2131951618;
			
			// aapt resource value: 0x7F130003
			public const int standalone_badge = 2131951619;
			
			// aapt resource value: 0x7F130004
			public const int standalone_badge_gravity_bottom_end = 2131951620;
			
			// aapt resource value: 0x7F130005
			public const int standalone_badge_gravity_bottom_start = 2131951621;
			
			// aapt resource value: 0x7F130006
			public const int standalone_badge_gravity_top_start = 2131951622;
			
			// aapt resource value: 0x7F130007
			public const int standalone_badge_offset = 2131951623;
			
			// aapt resource value: 0x7F130008
			public const int xamarin_essentials_fileprovider_file_paths = 2131951624;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
