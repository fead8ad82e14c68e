using System.CodeDom.Compiler;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics.Drawables;

namespace TelriLor.Droid
{
	/// <summary>
	/// App resources
	/// </summary>
	[GeneratedCode("Xamarin.Android.Build.Tasks", "12.3.0.26")]
	public partial class Resource
	{
		/// <summary>
		/// Styleable attributes
		/// </summary>		
		public partial class Styleable
		{
			
			private Styleable() 
			{
			}
		}
		
		/// <summary>
		/// Compiled XML file
		/// </summary>		
		public partial class Xml
		{
			
			// aapt resource value: 2131951616
			public const int chart_palettes_dark_selected = 2131951616;
			
			// aapt resource value: 2131951617
			public const int chart_palettes_default_dark = 2131951617;
			
			// aapt resource value: 2131951618
			public const int chart_palettes_default_light = 2131951618;
			
			// aapt resource value: 2131951619
			public const int chart_palettes_light_selected = 2131951619;
			
			// aapt resource value: 2131951620
			public const int file_paths = 2131951620;
			
			// aapt resource value: 2131951621
			public const int image_share_filepaths = 2131951621;
			
			// aapt resource value: 2131951622
			public const int xamarin_essentials_fileprovider_file_paths = 2131951622;
			
			static Xml()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() 
			{
			}
		}
	}
}
