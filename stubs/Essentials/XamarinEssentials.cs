// Stand-in for Xamarin.Essentials: the members TelriLor calls, answered from the stand-in phone (Host/PhoneState.cs).
using System;
using System.Threading.Tasks;
using Xamarin.Essentials.Host;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        // The phone's context is PhoneState; nothing to keep from the activity.
        public static void Init(object activity, object bundle) { }
    }

    public static class AppInfo
    {
        public static string VersionString => PhoneState.AppVersion;
    }

    public readonly struct DevicePlatform
    {
        readonly string name;
        public DevicePlatform(string name) { this.name = name; }
        public override string ToString() => name;
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;
        public DeviceIdiom(string name) { this.name = name; }
        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static string Model => PhoneState.Model;
        public static string Manufacturer => PhoneState.Manufacturer;
        public static string Name => PhoneState.DeviceName;
        public static string VersionString => PhoneState.OsVersion;
        public static DevicePlatform Platform => new DevicePlatform("Android");
        public static DeviceIdiom Idiom => new DeviceIdiom("Phone");
    }

    public static class Preferences
    {
        public static string Get(string key, string defaultValue) => PhoneState.Get(false, key) ?? defaultValue;
        public static void Set(string key, string value) => PhoneState.Set(false, key, value);
    }

    public static class SecureStorage
    {
        public static Task<string> GetAsync(string key) => Task.FromResult(PhoneState.Get(true, key));

        public static Task SetAsync(string key, string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            PhoneState.Set(true, key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => PhoneState.Set(true, key, null);

        public static void RemoveAll() => PhoneState.ClearSecure();
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public enum PermissionStatus { Unknown, Denied, Granted }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            internal abstract string Group { get; }
        }

        public class StorageWrite : BasePermission { internal override string Group => PhoneState.Storage; }
        public class Photos : BasePermission { internal override string Group => PhoneState.Storage; }
        public class Camera : BasePermission { internal override string Group => PhoneState.Camera; }
        public class LocationWhenInUse : BasePermission { internal override string Group => PhoneState.Location; }

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new()
            => Task.FromResult(Status(PhoneState.GetPermission(new T().Group)));

        public static async Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
            => await PhoneState.RequestPermission(new T().Group) ? PermissionStatus.Granted : PermissionStatus.Denied;

        internal static PermissionStatus Status(bool? answer)
            => answer == null ? PermissionStatus.Unknown : answer.Value ? PermissionStatus.Granted : PermissionStatus.Denied;
    }

    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Speed { get; set; }
        public double? Course { get; set; }
    }

    public enum GeolocationAccuracy { Default }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) { }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync()
        {
            CheckPermission();
            return Task.FromResult(PhoneState.Position);
        }

        public static Task<Location> GetLocationAsync() => GetLocationAsync(null);

        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            CheckPermission();
            return Task.FromResult(PhoneState.Position ?? throw new FeatureNotEnabledException("Location services are not enabled on the device."));
        }

        static void CheckPermission()
        {
            if (PhoneState.GetPermission(PhoneState.Location) != true)
                throw new PermissionException("Location permission was not granted.");
        }
    }

    public static class Launcher
    {
        public static Task<bool> TryOpenAsync(string uri)
        {
            // Here any absolute URI counts as openable and is only recorded, not opened.
            // Xamarin.Essentials returns false when no app on the device can handle the URI.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out _))
                return Task.FromResult(false);
            PhoneState.Record("Launcher", uri);
            return Task.FromResult(true);
        }
    }

    public enum NavigationMode { None, Driving }

    public class MapLaunchOptions
    {
        public NavigationMode NavigationMode { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(Location location, MapLaunchOptions options)
        {
            PhoneState.Record("Map", FormattableString.Invariant($"{location.Latitude},{location.Longitude} {options.NavigationMode}"));
            return Task.CompletedTask;
        }
    }
}
