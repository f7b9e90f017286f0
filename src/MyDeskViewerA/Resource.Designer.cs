#pragma warning disable 1591

namespace pl.elmetix.MyDeskViewerA {
	public partial class Resource : global::_Microsoft.Android.Resource.Designer.ResourceConstant {
		
		public Resource() {
		}
	}
}
#pragma warning restore 1591
