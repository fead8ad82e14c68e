/*
 * Registered with the Xamarin.Forms DependencyService as the Android IPathService, it gives
 * absolute paths of the app's internal files folder, the shared external storage root and the
 * app's own external files folder.
 */
using Xamarin.Forms;

[assembly: Dependency(typeof(TelriLor.Droid.Services.PathService))]
namespace TelriLor.Droid.Services
{
    public class PathService : IPathService
    {
        public string InternalFolder => Android.App.Application.Context.FilesDir.AbsolutePath;

        public string PublicExternalFolder => Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;

        public string PrivateExternalFolder => Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath;
    }
}
