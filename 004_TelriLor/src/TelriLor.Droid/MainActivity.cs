using System.Linq;
using Android.App;
using Android.OS;
using PolarisApi.Responses;
using QuataNex;

namespace TelriLor.Droid
{
    [Activity(Label = "Polaris", MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

#if DEBUG
            // the server address(es) this device is pointed at, in place of the endpoint discovery (debug builds only:
            // the launcher activity is exported, so a release build takes no endpoint from another app's intent)
            string servers = Intent.GetStringExtra("server");
            if (!string.IsNullOrWhiteSpace(servers))
            {
                EndpointManager.er = new EndpointResponse();
                EndpointManager.er.Endpoints[ApiController.EndpointName] = servers.Split(',').Select(s => new EndpointEntry { Url = s.Trim() }).ToList();
                EndpointManager.endpointTracking.Clear();
            }
#endif

            LoadApplication(new App());
        }
    }
}
