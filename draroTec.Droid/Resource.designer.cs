#pragma warning disable 1591

[assembly: global::Android.Runtime.ResourceDesignerAttribute("draroTec.Droid.Resource", IsApplication=true)]

// ReSharper disable once CheckNamespace
namespace draroTec.Droid {
	
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.1.111")]
	public partial class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public partial class Style {
			
			static Style() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
		}
	}
}
