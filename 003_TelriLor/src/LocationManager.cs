/*
 * Reads the device position through Xamarin.Essentials Geolocation on the main thread and hands
 * the result back to callers through a TaskCompletionSource. GetLocation tries the last known fix,
 * then a fresh one, and keeps the latest non-null fix in a static field so later failures can
 * return it. IsEnabled reports whether a fresh location request succeeds at all.
 */
using System;
using System.Threading.Tasks;
using Polaris;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace TelriLor
{
    public static class LocationManager
    {
        /// <summary>
        /// Shared by all callers and null until the first successful read, so GetLocation can
        /// return null.
        /// </summary>
        private static Location lastLocation = null;
        private static Task<Location> GetLocationFromPhone()
        {
            TaskCompletionSource<Location> locationTaskCompletionSource = new TaskCompletionSource<Location>();
            // The lambda runs as async void on the UI thread, and the caller sees only the
            // completion source. That source is set after the catch blocks, so failures reach the
            // caller as a null result rather than an exception.
            Device.BeginInvokeOnMainThread(async () =>
            {
                Location location = null;
                try
                {
                    location = await Geolocation.GetLastKnownLocationAsync();
                    if(location == null)
                    {
                        // Runs only when no cached fix exists; the request gives up after six
                        // seconds.
                        location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Default, TimeSpan.FromSeconds(6)));
                    }
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    App.TrackError(fnsEx);
                }
                catch (FeatureNotEnabledException fneEx)
                {
                    App.TrackError(fneEx);
                }
                catch (PermissionException pEx)
                {
                    App.TrackError(pEx);
                }
                catch (Exception ex)
                {
                    App.TrackError(ex);
                }

                locationTaskCompletionSource.SetResult(location);
            });
            return locationTaskCompletionSource.Task;
        }

        private static Task<bool> CheckGPSIsEnabled()
        {
            TaskCompletionSource<bool> locationTaskCompletionSource = new TaskCompletionSource<bool>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                bool retval = false;

                try
                {
                    // Any successful read counts as enabled. Every exception type, including a
                    // missing permission, maps to false, and none is tracked.
                    Location location = await Geolocation.GetLocationAsync();

                    retval = true;
                }
                catch (FeatureNotSupportedException fnsEx)
                {
                    
                }
                catch (FeatureNotEnabledException fneEx)
                {
                   
                }
                catch (PermissionException pEx)
                {
                    
                }
                catch (Exception ex)
                {
                    
                }

                locationTaskCompletionSource.SetResult(retval);
            });
            return locationTaskCompletionSource.Task;
        }

        public static async Task<bool> IsEnabled()
        {
            return await CheckGPSIsEnabled().ConfigureAwait(false);
        }

        public static async Task<Location> GetLocation()
        {
            try {
                var phoneLocation = await GetLocationFromPhone().ConfigureAwait(false);
                if(phoneLocation != null)
                {
                    lastLocation = phoneLocation;
                    return phoneLocation;
                }

            }
            catch (FeatureNotSupportedException fnsEx)
            {
                App.TrackError(fnsEx);
            }
            catch (FeatureNotEnabledException fneEx)
            {
                App.TrackError(fneEx);
            }
            catch (PermissionException pEx)
            {
                App.TrackError(pEx);
            }
            catch (Exception ex)
            {
                App.TrackError(ex);
            }
            // Reached when the phone yields null or throws; returns the previous fix, which may be
            // null.
            return lastLocation;
        }
    }
}
