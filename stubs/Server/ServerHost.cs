// Stand-in for the company's REST server: starts and stops it inside another process (the tests).
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;

namespace Server
{
    public sealed class ServerHost : IDisposable
    {
        WebApplication app;

        public ServerState State { get; }
        public int Port { get; private set; }
        /// <summary>The server's address with a trailing slash, e.g. http://127.0.0.1:40123/</summary>
        public string Url => $"http://127.0.0.1:{Port}/";

        ServerHost(ServerState state) { State = state; }

        /// <summary>Starts a server on 127.0.0.1 (port 0 = a free port) serving the data file (default: the shipped data.json),
        /// or the given state (e.g. that of a stopped host, to bring the same server back). Uploads go to a fresh temp folder.</summary>
        public static ServerHost Start(int port = 0, string dataFile = null, ServerState state = null)
        {
            state = state ?? ServerState.Load(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json"),
                Path.Combine(Path.GetTempPath(), "telrilor-uploads-" + Guid.NewGuid().ToString("N")));
            var host = new ServerHost(state);
            host.Restart(port);
            return host;
        }

        /// <summary>Starts the stopped server again with the same state (same port unless another is given).</summary>
        public void Restart(int port = -1)
        {
            Stop();
            app = Program.Build(new[] { "--urls", "http://127.0.0.1:" + (port < 0 ? Port : port) }, state: State);
            app.StartAsync().GetAwaiter().GetResult();
            Port = new Uri(app.Urls.First()).Port;
        }

        public void Stop()
        {
            if (app == null) return;
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
            app = null;
        }

        public void Dispose() => Stop();
    }
}
