using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Polaris;
using PolarisApi;
using PolarisApi.Responses;
using QuataNex;
using Server;

namespace TelriLor.Tests
{
    /// <summary>One library job's world: a temp data folder, the stand-in server in-process on a free loopback port,
    /// and the client's static state pointed at it through an endpoints.json (never at the hosts the code names).</summary>
    public sealed class LibSession : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor, so the path hook and server exist before
        /// PointAt writes into the folder.
        /// </summary>
        public readonly TempFolder Folder = new TempFolder();
        public readonly ServerHost Server = ServerHost.Start();

        public LibSession()
        {
            // Static client state from an earlier session is cleared before this session points at
            // its own server.
            TicketManager.Shutdown();
            TicketManager.Settings = null;
            ApiController.Token = "";
            ApiController.AuthInfo = null;
            ApiController.Endpoints = new Dictionary<string, string>();
            PointAt(Server.Url);
        }

        public string File(string name) => Path.Combine(Folder.Path, name);

        /// <summary>Writes the MOBILEAPI endpoint list to endpoints.json and makes EndpointManager read it afresh.</summary>
        public void PointAt(params string[] urls)
        {
            var er = new EndpointResponse();
            // Priority follows argument order, so the first URL given is tried first.
            er.Endpoints["MOBILEAPI"] = urls.Select((u, i) => new EndpointEntry { Url = u, Priority = i }).ToList();
            System.IO.File.WriteAllText(File("endpoints.json"), JsonConvert.SerializeObject(new { status = 200, response = er }));
            EndpointManager.Path = File("endpoints.json");
            EndpointManager.er = null;
            EndpointManager.endpointTracking.Clear();
        }

        public static string DeadUrl()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once so nothing
            // answers there.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        public Task<LoginResult> Login(string user = "bob", string password = "bob123") =>
            new LoginController().LoginUser(user, password, "ANDROID", "install-1", null, "1.0");

        public async Task DownloadAll()
        {
            await TicketManager.DownloadTicketIndices();
            // At most ten rounds, stopping early once a round downloads nothing.
            for (int i = 0; i < 10 && await TicketManager.DownloadTickets() > 0; i++) { }
        }

        public void Dispose()
        {
            TicketManager.Shutdown();
            Server.Dispose();
            // Clears holidays fetched from the server so they do not leak into other tests.
            Holidays.Load(new GeneralResult { Response = new ListResponse<HolidayResponse>() });
            // Leave the client on a dead loopback address rather than on discovery.
            EndpointManager.er = new EndpointResponse();
            // A single dead endpoint, so stray calls after the session fail fast.
            EndpointManager.er.Endpoints["MOBILEAPI"] = new List<EndpointEntry> { new EndpointEntry { Url = DeadUrl() } };
            EndpointManager.endpointTracking.Clear();
            // Unhooked last, after the server and client no longer use the folder.
            Folder.Dispose();
        }
    }
}
