#pragma warning disable 1591

namespace TelriLor.Droid {
    
    
    public partial class Resource {
        static Resource() {
            Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
