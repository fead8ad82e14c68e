// Stand-in for Plugin.Permissions (+ .Abstractions): answers from the same phone permission state as the Xamarin.Essentials
// stand-in (Host/PhoneState.cs). Plugin.Permissions itself declares no PermissionStatus/Permissions (App.xaml.cs imports it
// beside Xamarin.Essentials).
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials.Host;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission { Camera, Location, LocationAlways, LocationWhenInUse, MediaLibrary, Photos, Storage }

    /// <summary>
    /// The library's PermissionStatus also has Disabled and Restricted. This stub has only three
    /// values, so callers never see those two.
    /// </summary>
    public enum PermissionStatus { Unknown, Denied, Granted }

    public interface IPermissions
    {
        Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission);
        Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new();
        Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission);
        Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions);
    }
}

namespace Plugin.Permissions
{
    public abstract class BasePermission
    {
        protected BasePermission(Permission permission) { Permission = permission; }
        internal Permission Permission { get; }
    }

    public class StoragePermission : BasePermission { public StoragePermission() : base(Permission.Storage) { } }
    public class CameraPermission : BasePermission { public CameraPermission() : base(Permission.Camera) { } }
    public class PhotosPermission : BasePermission { public PhotosPermission() : base(Permission.Photos) { } }
    public class MediaLibraryPermission : BasePermission { public MediaLibraryPermission() : base(Permission.MediaLibrary) { } }
    public class LocationPermission : BasePermission { public LocationPermission() : base(Permission.Location) { } }
    public class LocationAlwaysPermission : BasePermission { public LocationAlwaysPermission() : base(Permission.LocationAlways) { } }
    public class LocationWhenInUsePermission : BasePermission { public LocationWhenInUsePermission() : base(Permission.LocationWhenInUse) { } }

    public static class CrossPermissions
    {
        public static IPermissions Current { get; } = new PhonePermissions();

        class PhonePermissions : IPermissions
        {
            static string Group(Permission p) => p == Permission.Camera ? PhoneState.Camera
                : p == Permission.Location || p == Permission.LocationAlways || p == Permission.LocationWhenInUse ? PhoneState.Location
                : PhoneState.Storage;

            public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
            {
                bool? answer = PhoneState.GetPermission(Group(permission));
                return Task.FromResult(answer == null ? PermissionStatus.Unknown : answer.Value ? PermissionStatus.Granted : PermissionStatus.Denied);
            }

            public Task<PermissionStatus> CheckPermissionStatusAsync<T>() where T : BasePermission, new()
                => CheckPermissionStatusAsync(new T().Permission);

            // Android asks for a rationale after the user has denied once.
            public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
                => Task.FromResult(PhoneState.GetPermission(Group(permission)) == false);

            public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
            {
                var results = new Dictionary<Permission, PermissionStatus>();
                foreach (var p in permissions)
                    results[p] = await PhoneState.RequestPermission(Group(p)) ? PermissionStatus.Granted : PermissionStatus.Denied;
                return results;
            }
        }
    }
}
