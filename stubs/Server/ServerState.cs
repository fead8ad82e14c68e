// Stand-in for the company's REST server: its data (loaded from data.json) and the work it does on it
// (users and tokens, routes, tickets, responses, reroutes, uploads). State lives in memory; the data file is only read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PolarisApi;
using PolarisApi.Responses;
using PolarisApi.Tickets;

namespace Server
{
    public class DataUser : UserData
    {
        public string Password;
    }

    public class AvlLocator : LocatorDefinition
    {
        public string Database;
        public double Latitude, Longitude, Speed, Bearing;
    }

    public class ServerTicket
    {
        public TicketData Data;
        public bool Closed;

        public string Get(string key) => Data.Values.TryGetValue(key, out var v) ? v : "";
        public string Route { get => Get("Route"); set => Data.Values["Route"] = value; }
        public int Priority => int.TryParse(Get("Priority"), out var p) ? p : 2;
        public DateTime Due => DateTime.TryParse(Data.Origin == "LOCATE" ? Get("DueBy") : Get("DueByDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MaxValue;

        public ITicket ToTicket()
        {
            if (Data.Origin == "FREEFORM") return FreeformTicket.From(Data);
            var t = LocateTicket.From(Data);
            t.Responded = Closed;
            return t;
        }
    }

    public class LoginRecord { public string Username, InitiatedBy, Reason, InstallID; public bool Authenticated; }
    public class ResponseRecord { public string Username; public IResponse Response; public bool Success; }
    public class UploadRecord { public string Username, Origin, Platform, FileName, SavedPath; public long TicketID, Length; }

    public class ServerState
    {
        public string Database;
        public List<string> Routes;
        public List<DataUser> Users;
        public SettingsResponse Settings;
        public ResponseListResponse ResponseCodes;
        public ListResponse<OriginDefinition> Originators;
        public ListResponse<ViewDefinition> Views;
        public ListResponse<HolidayResponse> Holidays;
        public List<AvlLocator> Locators;
        public List<MapKeyResponse> MapKeys;
        public List<ServerTicket> Tickets = new List<ServerTicket>();
        public string UploadFolder, DataFile;

        // Recorded by the server, for a person watching and for tests.
        public Dictionary<string, DataUser> Tokens = new Dictionary<string, DataUser>();
        public List<LoginRecord> Logins = new List<LoginRecord>();
        public List<Dictionary<string, string>> Logouts = new List<Dictionary<string, string>>();
        public List<Dictionary<string, string>> PushRegistrations = new List<Dictionary<string, string>>();
        public List<ResponseRecord> Responses = new List<ResponseRecord>();
        public List<UploadRecord> Uploads = new List<UploadRecord>();

        static readonly Regex Now = new Regex(@"^now(?:([+-]\d+)([mhd]))?$");

        /// <summary>Loads the data file. Strings "now", "now+3h", "now-2d", "now+30m" become dates relative to the load time.</summary>
        public static ServerState Load(string file, string uploadFolder = null)
        {
            var root = JObject.Parse(File.ReadAllText(file));
            var start = DateTime.Now;
            foreach (var v in root.Descendants().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
            {
                var m = Now.Match((string)v.Value);
                if (!m.Success) continue;
                double n = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                var d = m.Groups[2].Value == "d" ? start.AddDays(n) : m.Groups[2].Value == "h" ? start.AddHours(n) : start.AddMinutes(n);
                v.Value = d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            }
            var s = new ServerState
            {
                Database = (string)root["Database"],
                Routes = root["Routes"].ToObject<List<string>>(),
                Users = root["Users"].ToObject<List<DataUser>>(),
                Settings = root["Settings"].ToObject<SettingsResponse>(),
                ResponseCodes = root["Responses"].ToObject<ResponseListResponse>(),
                Originators = root["Originators"].ToObject<ListResponse<OriginDefinition>>(),
                Views = root["Views"].ToObject<ListResponse<ViewDefinition>>(),
                Holidays = root["Holidays"].ToObject<ListResponse<HolidayResponse>>(),
                Locators = root["Locators"].ToObject<List<AvlLocator>>(),
                MapKeys = root["MapKeys"].ToObject<List<MapKeyResponse>>(),
                UploadFolder = uploadFolder ?? Path.Combine(Path.GetTempPath(), "telrilor-server-uploads"),
            };
            var defaults = root["TicketDefaults"].ToObject<Dictionary<string, Dictionary<string, string>>>();
            foreach (JObject t in root["Tickets"])
            {
                var data = new TicketData { ID = (long)t["ID"], Origin = (string)t["Origin"] };
                data.Values = new Dictionary<string, string>(defaults[data.Origin], StringComparer.OrdinalIgnoreCase);
                foreach (var p in t["Values"].ToObject<Dictionary<string, string>>()) data.Values[p.Key] = p.Value;
                // The notice text is rendered from the ticket's own fields: "{Field}" placeholders.
                if (data.Values.TryGetValue("Raw", out var raw))
                    data.Values["Raw"] = Regex.Replace(raw, @"\{(\w+)\}", x => data.Values.TryGetValue(x.Groups[1].Value, out var f) ? f : "");
                s.Tickets.Add(new ServerTicket { Data = data });
            }
            return s;
        }

        public DataUser Authenticate(string token)
        {
            lock (this) return !string.IsNullOrEmpty(token) && Tokens.TryGetValue(token, out var u) ? u : null;
        }

        public LoginResponse Login(Dictionary<string, string> req)
        {
            req.TryGetValue("Username", out var name);
            req.TryGetValue("Password", out var password);
            lock (this)
            {
                var u = Users.FirstOrDefault(x => string.Equals(x.Username, name, StringComparison.OrdinalIgnoreCase) && x.Password == password);
                Logins.Add(new LoginRecord
                {
                    Username = name, Authenticated = u != null,
                    InitiatedBy = req.GetValueOrDefault("InitiatedBy"), Reason = req.GetValueOrDefault("Reason"), InstallID = req.GetValueOrDefault("InstallID")
                });
                if (u == null) return new LoginResponse { Authenticated = false, Endpoints = null };
                string token = Guid.NewGuid().ToString("N");
                Tokens[token] = u;
                return new LoginResponse
                {
                    Authenticated = true, Token = token, Database = u.Database, UserID = u.UserID, UAT = u.UAT,
                    CanRespond = u.RespondRights, CanRoute = u.RouteRights,
                    Endpoints = new Dictionary<string, string>
                    {
                        { "DATABASE_V1", "api/v1/database/" }, { "TICKETS_V1", "api/v1/tickets/" },
                        { "RESPOND_V1", "api/v1/respond/" }, { "UPLOAD_V1", "api/v1/upload/" }
                    }
                };
            }
        }

        public void Logout(string token, Dictionary<string, string> req)
        {
            lock (this) { Tokens.Remove(token); Logouts.Add(req); }
        }

        public void RegisterPush(Dictionary<string, string> req)
        {
            lock (this) PushRegistrations.Add(req);
        }

        public RouteResponse GetRoutes(DataUser u)
        {
            lock (this) return new RouteResponse { Assigned = u.RoutesAssigned, CurrentRoutes = u.Routes.ToList(), Routes = Routes.ToList() };
        }

        /// <summary>Sets the user's current routes: 1-3 known routes, only for a user whose routes are not assigned.</summary>
        public bool SetRoutes(DataUser u, List<string> routes)
        {
            lock (this)
            {
                if (u.RoutesAssigned || routes == null || routes.Count < 1 || routes.Count > 3 || routes.Any(r => !Routes.Contains(r))) return false;
                u.Routes = routes.Distinct().ToList();
                return true;
            }
        }

        /// <summary>The open tickets on the user's current routes, per origin and priority, earliest due first.</summary>
        public ListResponse<TicketIndexResponse> Index(DataUser u)
        {
            lock (this)
            {
                var ret = new ListResponse<TicketIndexResponse>();
                foreach (var o in Tickets.Where(t => !t.Closed && u.Routes.Contains(t.Route)).GroupBy(t => t.Data.Origin))
                    ret.Items.Add(new TicketIndexResponse
                    {
                        Origin = o.Key,
                        Priorities = o.GroupBy(t => t.Priority).OrderBy(g => g.Key).Select(g => new TicketIndexResponse.TicketIndexPriority
                        {
                            Priority = g.Key,
                            Indices = g.OrderBy(t => t.Due).ThenBy(t => t.Data.ID).Select(t => (int)t.Data.ID).ToList()
                        }).ToList()
                    });
                return ret;
            }
        }

        public ServerTicket Find(string origin, long id) => Tickets.FirstOrDefault(t => t.Data.ID == id && string.Equals(t.Data.Origin, origin, StringComparison.OrdinalIgnoreCase));

        /// <summary>The requested tickets, as JSON objects with the lowercase "origin" key the client's converter reads.</summary>
        public JObject Batch(TicketBatchRequest req)
        {
            lock (this)
            {
                var items = new JArray();
                foreach (var i in req.Items)
                {
                    var tickets = new JArray();
                    foreach (var t in i.Indices.Select(id => Find(i.Origin, id)).Where(t => t != null))
                    {
                        var j = JObject.FromObject(t.ToTicket());
                        j["origin"] = t.Data.Origin;
                        tickets.Add(j);
                    }
                    items.Add(new JObject { ["Origin"] = i.Origin, ["Tickets"] = tickets });
                }
                return new JObject { ["Items"] = items };
            }
        }

        /// <summary>Moves the named tickets to another route. False for an unknown route or when no ticket was found.</summary>
        public bool Reroute(TicketBatchReroute req)
        {
            lock (this)
            {
                if (req == null || !Routes.Contains(req.Route)) return false;
                var found = req.Items.SelectMany(i => i.Indices.Select(id => Find(i.Origin, id))).Where(t => t != null).ToList();
                foreach (var t in found) t.Route = req.Route;
                return found.Count > 0;
            }
        }

        /// <summary>Records each response; it succeeds when its ticket is known and open and its code is one of the ticket org's.</summary>
        public ResponseBatchResponse Respond(DataUser u, ResponseBatchRequest req)
        {
            lock (this)
            {
                var ret = new ResponseBatchResponse();
                foreach (var item in req.Items)
                {
                    var ri = new ResponseBatchResponseItem(item.Origin);
                    foreach (var r in item.Responses)
                    {
                        var t = Find(r.Origin, r.ID);
                        bool ok = t != null && !t.Closed;
                        if (ok && r is LocateTicketResponse lr)
                            ok = ResponseCodes.Responses.Any(c => c.Org == t.Get("Org") && c.Code == lr.Response && !string.IsNullOrEmpty(c.Code));
                        if (ok) t.Closed = true;
                        Responses.Add(new ResponseRecord { Username = u.Username, Response = r, Success = ok });
                        ri.Results.Add(new ResponseResult { ID = r.ResponseID, TicketID = r.ID, Success = ok });
                    }
                    ret.Items.Add(ri);
                }
                return ret;
            }
        }

        /// <summary>Saves an uploaded photo of a known ticket into the upload folder.</summary>
        public UploadRecord Upload(DataUser u, string origin, long ticketId, string platform, string fileName, byte[] data)
        {
            lock (this)
            {
                if (Find(origin, ticketId) == null) return null;
                Directory.CreateDirectory(UploadFolder);
                var name = Path.GetFileName(fileName.Trim('"'));
                var path = Path.Combine(UploadFolder, $"{origin}-{ticketId}-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{name}");
                File.WriteAllBytes(path, data);
                var rec = new UploadRecord { Username = u.Username, Origin = origin, TicketID = ticketId, Platform = platform, FileName = name, SavedPath = path, Length = data.Length };
                Uploads.Add(rec);
                return rec;
            }
        }
    }
}
