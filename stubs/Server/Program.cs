// Stand-in for the company's REST server (the mobile API of the TelriLor app): the HTTP side.
// Kestrel on 127.0.0.1 only; answers in the envelope the client reads: {"status":200,"response":{...}}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PolarisApi;

namespace Server
{
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static void Main(string[] args)
        {
            var app = Build(args, log: Console.Out);
            var state = app.Services.GetRequiredService<ServerState>();
            app.Start();
            Console.WriteLine($"TelriLor stand-in server on {string.Join(", ", app.Urls)} (data: {state.DataFile}, uploads: {state.UploadFolder})");
            foreach (var u in state.Users) Console.WriteLine($"  user {u.Username} / {u.Password}  routes {string.Join(",", u.Routes)}{(u.RoutesAssigned ? " (assigned)" : "")}");
            app.WaitForShutdown();
        }

        /// <summary>Builds the server. Options: --urls http://127.0.0.1:PORT (loopback only; port 0 = any free port),
        /// --data FILE (default data.json beside the program), --uploads DIR. A given state is served instead of the data file.</summary>
        public static WebApplication Build(string[] args, string dataFile = null, ServerState state = null, TextWriter log = null)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var url = new Uri((builder.Configuration["urls"] ?? DefaultUrl).Split(';')[0]);
            if (url.Host != "localhost" && !(IPAddress.TryParse(url.Host, out var ip) && IPAddress.IsLoopback(ip)))
                throw new ArgumentException("The stand-in server listens on 127.0.0.1 only: " + url);
            builder.WebHost.UseUrls("http://127.0.0.1:" + url.Port);
            dataFile = dataFile ?? builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            state = state ?? ServerState.Load(dataFile, builder.Configuration["uploads"]);
            state.DataFile = state.DataFile ?? dataFile;
            builder.Services.AddSingleton(state);
            var app = builder.Build();
            if (log != null)
                app.Use(async (ctx, next) => { await next(); log.WriteLine($"{ctx.Request.Method} {ctx.Request.Path} -> {ctx.Response.StatusCode}"); });
            Map(app, state);
            return app;
        }

        static IResult Envelope(object response, int status = 200) =>
            Results.Content(new JObject { ["status"] = status, ["response"] = response == null ? null : JToken.FromObject(response) }.ToString(Formatting.None),
                "application/json", null, status);

        static IResult Unauthorized() => Envelope(new ApiErrorResponse("Unauthorized"), 401);

        static async Task<T> Body<T>(HttpRequest req)
        {
            try { return JsonConvert.DeserializeObject<T>(await new StreamReader(req.Body).ReadToEndAsync()); }
            catch (JsonException) { return default(T); }
        }

        /// <summary>A handler that needs a valid X-Authorization token.</summary>
        static Func<HttpContext, Task<IResult>> Authed(ServerState s, Func<HttpContext, DataUser, Task<IResult>> h) => async ctx =>
        {
            var u = s.Authenticate(ctx.Request.Headers["X-Authorization"]);
            return u == null ? Unauthorized() : await h(ctx, u);
        };

        /// <summary>Maps a handler on the path of the login's endpoint map and on plain api/v1/ (the client's fallback without a map).</summary>
        static void Both(WebApplication app, string method, string prefix, string path, Func<HttpContext, Task<IResult>> h)
        {
            app.MapMethods("/api/v1/" + prefix + path, new[] { method }, h);
            app.MapMethods("/api/v1/" + path, new[] { method }, h);
        }

        static void Map(WebApplication app, ServerState s)
        {
            app.MapPost("/api/v1/login", async (HttpRequest req) =>
            {
                var d = await Body<Dictionary<string, string>>(req);
                return d == null ? Results.BadRequest() : Envelope(s.Login(d));
            });
            app.MapPost("/api/v1/logout", Authed(s, async (ctx, u) =>
            {
                var d = await Body<Dictionary<string, string>>(ctx.Request);
                if (d == null) return Results.BadRequest();
                s.Logout(ctx.Request.Headers["X-Authorization"], d);
                return Envelope(new LoginResponse { Authenticated = false, Endpoints = null });
            }));
            app.MapPost("/api/v1/registerpush", async (HttpRequest req) =>
            {
                var d = await Body<Dictionary<string, string>>(req);
                if (d == null || string.IsNullOrEmpty(d.GetValueOrDefault("InstallID")) || string.IsNullOrEmpty(d.GetValueOrDefault("PushToken")))
                    return Results.BadRequest();
                s.RegisterPush(d);
                return Envelope(new ApiResponse());
            });

            // DATABASE_V1
            Both(app, "GET", "database/", "settings", Authed(s, async (c, u) => Envelope(s.Settings)));
            Both(app, "GET", "database/", "responses", Authed(s, async (c, u) => Envelope(s.ResponseCodes)));
            Both(app, "GET", "database/", "locators", Authed(s, async (c, u) => Envelope(new LocatorListResponse
            {
                Locators = s.Locators.Where(l => l.Database == u.Database)
                    .Select(l => new LocatorDefinition { Name = l.Name, Route = l.Route, ScreenName = l.ScreenName, Location = l.Location }).ToList()
            })));
            Both(app, "GET", "database/", "originators", Authed(s, async (c, u) =>
                Envelope(JObject.Parse(JToken.FromObject(s.Originators).ToString().Replace("{SERVER}", $"http://{c.Request.Host}/")))));
            Both(app, "GET", "database/", "views", Authed(s, async (c, u) => Envelope(s.Views)));
            Both(app, "GET", "database/", "holiday", Authed(s, async (c, u) => Envelope(s.Holidays)));
            Both(app, "GET", "database/", "routes", Authed(s, async (c, u) => Envelope(s.GetRoutes(u))));
            Both(app, "POST", "database/", "routes", Authed(s, async (c, u) =>
                s.SetRoutes(u, await Body<List<string>>(c.Request)) ? Envelope(s.GetRoutes(u)) : Results.BadRequest()));

            // TICKETS_V1
            app.MapGet("/api/v1/tickets/", Authed(s, async (c, u) => Envelope(s.Index(u))));
            app.MapGet("/api/v1/", Authed(s, async (c, u) => Envelope(s.Index(u))));
            Both(app, "POST", "tickets/", "batch", Authed(s, async (c, u) =>
            {
                var req = await Body<TicketBatchRequest>(c.Request);
                return req == null ? Results.BadRequest() : Envelope(s.Batch(req));
            }));
            Both(app, "POST", "tickets/", "reroute", Authed(s, async (c, u) =>
                !u.RouteRights ? Results.StatusCode(403) : s.Reroute(await Body<TicketBatchReroute>(c.Request)) ? Envelope(new ApiResponse()) : Results.BadRequest()));

            // RESPOND_V1 and UPLOAD_V1 (without an endpoint map both are POST api/v1/, told apart by the content type)
            var respond = Authed(s, async (c, u) =>
            {
                var req = await Body<ResponseBatchRequest>(c.Request);
                return req == null ? Results.BadRequest() : Envelope(s.Respond(u, req));
            });
            var upload = Authed(s, async (c, u) =>
            {
                if (!c.Request.HasFormContentType) return Results.BadRequest();
                var form = await c.Request.ReadFormAsync();
                var blob = form.Files["blob"];
                if (blob == null || !long.TryParse(form["ticketid"], out var id) || string.IsNullOrEmpty(form["origin"])) return Results.BadRequest();
                var ms = new MemoryStream();
                await blob.CopyToAsync(ms);
                return s.Upload(u, form["origin"], id, form["platform"], blob.FileName, ms.ToArray()) == null ? Results.NotFound() : Envelope(new ApiResponse());
            });
            app.MapPost("/api/v1/respond/", respond);
            app.MapPost("/api/v1/upload/", upload);
            app.MapPost("/api/v1/", (Func<HttpContext, Task<IResult>>)(c => (c.Request.HasFormContentType ? upload : respond)(c)));

            // Maps
            app.MapGet("/api/v1/maps/key/{hash}/{file}", Authed(s, async (c, u) =>
            {
                var k = s.MapKeys.FirstOrDefault(m => m.Hash == (string)c.Request.RouteValues["hash"] && m.File == (string)c.Request.RouteValues["file"] && m.Dataset == u.Database);
                return k == null ? Results.NotFound() : Envelope(k);
            }));
            app.MapGet("/api/v1/maps/avl/{db}", Authed(s, async (c, u) =>
            {
                var db = (string)c.Request.RouteValues["db"];
                if (db != u.Database) return Results.NotFound();
                var list = new ListResponse<AvlResponse>();
                list.Items.AddRange(s.Locators.Where(l => l.Database == db)
                    .Select(l => new AvlResponse { Locator = l.Name, Latitude = l.Latitude, Longitude = l.Longitude, Speed = l.Speed, Bearing = l.Bearing }));
                return Envelope(list);
            }));
        }
    }
}
