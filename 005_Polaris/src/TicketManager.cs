using Polaris.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PolarisApi.Tickets;
using Polaris.Originators;
using Polaris.Database;
using PolarisApi.Responses;
using PolarisApi;
using QuataNex.Controllers;
using QuataNex;
using PolarisApi.Attachments;
using Polaris.Filters;

namespace Polaris
{
    /// <summary>
    /// Supervises all active tickets and handles commands to update tickets
    /// </summary>
    public class TicketManager
    {
        /// <summary>
        /// Access types. Users are normal user level.
        /// Supervisors can reassign jobs without specifying a routing
        /// Admins can do everything
        /// </summary>
        public enum AccessTypes
        {
            User,
            Supervisor,
            Admin
        }

        /// <summary>
        /// Currently active ticket indexing database
        /// </summary>
        public static TicketIndexDatabase TicketIndices = null;

        /// <summary>
        /// Current login access of the user
        /// </summary>
        public static AccessTypes Access = AccessTypes.User;

        /// <summary>
        /// The last selected ticket
        /// </summary>
        public static ITicket CurrentTicket = null;

        /// <summary>
        /// A list of all known user-created routes
        /// </summary>
        public static List<string> Routes = new List<string>();

        /// <summary>
        /// The ticket view the user was last on
        /// </summary>
        public static object CurrentView = null;

        /// <summary>
        /// Gets or sets the current page.
        /// </summary>
        /// <value>The current page.</value>
        public static object CurrentPage = null;

        /// <summary>
        /// The user ID of the currently logged in account
        /// </summary>
        public static int UserID = 0;

        /// <summary>
        /// The username of the currently logged in account
        /// </summary>
        public static string Username = "";

        /// <summary>
        /// Current company code for logged in account
        /// </summary>
        public static string Database = "";

        /// <summary>
        /// Whether or not the user can respond to tickets for their company
        /// </summary>
        public static bool CanRespond = false;

        /// <summary>
        /// Whether or not the user can apply routings to tickets
        /// </summary>
        public static bool CanRoute = false;

        /// <summary>
        /// The number of tickets to show per page when scrolling a view
        /// </summary>
        public static int TicketsPerPage = 25;

        /// <summary>
        /// List of defined originators for the user's company
        /// </summary>
        public static List<OriginDefinition> Origins = new List<OriginDefinition>();

        /// <summary>
        /// Sets the access based on the user's access type string
        /// </summary>
        /// <param name="UAT">User access type.</param>
        public static void SetAccess(string UAT)
        {
            // "S" maps to Admin and "A" to Supervisor, in either case. Anything else, including
            // null, leaves the user at User level.
            Access = AccessTypes.User;
            if (UAT != null) {
                if (UAT.ToUpper() == "S") {
                    Access = AccessTypes.Admin;
                }
                if (UAT.ToUpper() == "A") {
                    Access = AccessTypes.Supervisor;
                }
            }
        }

        /// <summary>
        /// Sets rights for the user to respond to or route tickets
        /// </summary>
        /// <param name="canRespond">If set to <c>true</c> the account rights reflect the logged in user can respond to tickets.</param>
        /// <param name="canRoute">If set to <c>true</c> the account rights reflect the logged in user can route tickets.</param>
        public static void SetRights(bool canRespond, bool canRoute)
        {
            CanRespond = canRespond;
            CanRoute = canRoute;
        }

        /// <summary>
        /// Loads the known client-side originators
        /// These hardcode rules and legends/colors for ticket display
        /// </summary>
        /// <returns>The originators.</returns>
        /// <param name="file">File.</param>
        public static async Task LoadOriginators(string file)
        {
            if (Origins == null) {
                Origins = new List<OriginDefinition>();
            }
            // Cleared before fetching, so a failed load leaves Origins empty and GetTicketLegend
            // falls back to its default colors.
            Origins.Clear();
            DatabaseController dc = new DatabaseController();
            GeneralResult gr = await dc.LoadOrFetchOriginators(file);
            if (gr.Status == GeneralStatus.OK) {
                ListResponse<OriginDefinition> r = (ListResponse<OriginDefinition>)gr.Response;
                if (r != null) {
                    foreach(OriginDefinition o in r.Items) {
                        Origins.Add(o);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the known routes
        /// </summary>
        /// <returns>The routes.</returns>
        /// <param name="file">File.</param>
        public static async Task<bool> LoadRoutes(string file)
        {
            try {
                DatabaseController dc = new DatabaseController();
                GeneralResult gr = await dc.LoadRoutes(file);
                if (gr.Status == GeneralStatus.OK) {
                    RouteResponse resp = (RouteResponse)gr.Response;
                    // Existing routes are kept when the response is null, and the method still
                    // reports true for an OK status. Exceptions are logged and reported as false.
                    if (resp != null) {
                        Routes.Clear();
                        foreach(string r in resp.CurrentRoutes) {
                            Routes.Add(r);
                        }

                    }
                    return true;
                } else {
                    return false;
                }
            } catch(Exception e) {
                Polaris.Log(e, "Could not load routes...");
            }
            return false;
        }

        /// <summary>
        /// Shutdown the database connections. Close and dispose all relevant data
        /// </summary>
        public static void Shutdown()
        {
            // Cleared first, so the next database access runs InitializeDatabases again and
            // recreates everything closed below.
            Initialized = false;
            if (TicketIndices != null) {
                TicketIndices.Close();
                TicketIndices.Dispose();
            }
            TicketIndices = null;
            if (Databases != null) {
                foreach (string dbs in Databases.Keys) {
                    if (Databases[dbs] != null) {
                        Databases[dbs].CloseDatabase();
                        Databases[dbs].Dispose();
                    }
                }
                // Entries are cleared only after the loop, since changing the dictionary while
                // iterating Keys would throw.
                Databases.Clear();
            }

            if (ResponseDatabases != null) {
                foreach(string dbs in ResponseDatabases.Keys) {
                    if (ResponseDatabases[dbs] != null) {
                        ResponseDatabases[dbs].CloseDatabase();
                        ResponseDatabases[dbs].Dispose();
                    }
                }
                ResponseDatabases.Clear();
            }
            if (AttachmentDB != null) {
                AttachmentDB.CloseDatabase();
                AttachmentDB.Dispose();
            }
            AttachmentDB = null;
        }

        /// <summary>
        /// General setup sequences necessary to run in order for Polaris to function
        /// </summary>
        /// <returns>The databases.</returns>
        public static async Task InitializeDatabases()
        {
            // Set before any awaited call. GetResponseDatabase and GetAttachmentDatabase, reached
            // from here, call InitializeDatabases whenever Initialized is false, so setting it
            // later would recurse.
            Initialized = true;
            await GetDatabase("LOCATE");
            await GetDatabase("FREEFORM");
            if (TicketIndices == null) {
                // The index database is only constructed here, not opened. Callers that need it
                // open check Opened and call Initialize.
                TicketIndices = new TicketIndexDatabase("queue.db");
            }
            await GetResponseDatabase("LOCATE");
            await GetResponseDatabase("FREEFORM");
            if (AttachmentDB == null) {
                // Same file and setup as in GetAttachmentDatabase, so either path yields the one
                // attachment database.
                AttachmentDB = await (new AttachmentDatabase<Attachment>("attachments.db", true)).Setup();
            }
            // Runs last, so it works on the attachment database created just above.
            await DeleteOldAttachments();
        }

        /// <summary>
        /// Is Polaris fully initialized? (Ie. all databases setup/initialized)
        /// </summary>
        public static bool Initialized = false;

        /// <summary>
        /// All currently known settings for the user's company
        /// </summary>
        public static SettingsResponse Settings = null;

        /// <summary>
        /// Loads the settings for the current user/company
        /// </summary>
        /// <returns>The settings.</returns>
        public static async Task LoadSettings()
        {
            DatabaseController dc = new DatabaseController();
            GeneralResult gr = await dc.LoadOrFetchSettings(Polaris.GetPath(Paths.SettingsFile));
            if (gr.Status == GeneralStatus.OK) {
                Settings = (SettingsResponse)gr.Response;
            }
        }

        /// <summary>
        /// Gets a setting by name, returning a default if not found
        /// </summary>
        /// <returns>The setting.</returns>
        /// <param name="name">Name.</param>
        /// <param name="defVal">Def value.</param>
        public static async Task<string> GetSetting(string name, string defVal = "")
        {
            try {
                // Settings are loaded lazily on first use. If loading fails, Settings stays null,
                // the default is returned, and the next call tries again.
                if (Settings == null) {
                    await LoadSettings();
                    if (Settings == null) {
                        return defVal;
                    }
                }
                if (Settings.Settings != null) {
                    if (Settings.Settings.ContainsKey(name)) {
                        return Settings.Settings[name];
                    }
                }
            } catch (Exception ex) {
                Polaris.Log(ex, "Error getting setting '" + name + "'...");
            }
            return defVal;
        }

        /// <summary>
        /// Gets a boolean setting. Ie Yes/No, True, False
        /// </summary>
        /// <returns>The setting bool.</returns>
        /// <param name="name">Name.</param>
        /// <param name="defVal">Def value.</param>
        public static async Task<bool> GetSettingBool(string name, bool defVal = false)
        {
            string v = await GetSetting(name);
            // Missing settings come back from GetSetting as an empty string, so they yield defVal
            // here.
            if (string.IsNullOrWhiteSpace(v)) {
                return defVal;
            }
            v = v.ToUpper();
            // Case-insensitive prefix check: "true", "Yes" and "y" are true. Any other non-blank
            // value, such as "1" or "no", is false.
            if (v.StartsWith("T") || v.StartsWith("Y")) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the ticket legend colors for a given ticket based on its originator and column values
        /// </summary>
        /// <returns>The ticket legend.</returns>
        /// <param name="ticket">Ticket.</param>
        public static LegendDefinition GetTicketLegend(ITicket ticket)
        {
            OriginDefinition self = null;
            foreach (OriginDefinition ot in Origins) {
                // Names are compared case-insensitively after trimming, and ticket.Origin must not
                // be null. When Origins is empty or has no match, the white/black default below is
                // returned.
                if (ot.Name.ToUpper().Trim() == ticket.Origin.ToUpper().Trim()) {
                    self = ot;
                    break;
                }
            }
            if (self != null) {
                // Locate tickets pick a legend entry from priority, due time and message type.
                // Other tickets always take the first entry.
                if (ticket is LocateTicket) {
                    LocateTicket lt = (LocateTicket)ticket;
                    return LocateOrigin.GetTicketLegend(self.Legend, lt.Priority, lt.DueBy, lt.TypeOfMsg);
                }
                if (self.Legend.Legend.Count > 0) {
                    return self.Legend.Legend[0];
                }
            }
            return new LegendDefinition() {
                Color = "#FFFFFF",
                TextColor = "#000000"
            };
        }

        /// <summary>
        /// Gets a ticket's sibling tickets (other similarly locates tickets at the same location)
        /// </summary>
        /// <returns>The ticket siblings.</returns>
        /// <param name="self">Self.</param>
        public static async Task<List<ITicket>> GetTicketSiblings(ITicket self)
        {
            if (self is LocateTicket) {
                // Non-Locate tickets get null, not an empty list.
                return (await LocateOrigin.GetTicketSiblings((LocateTicket)self)).Cast<ITicket>().ToList();
            }
            return null;
        }

        /// <summary>
        /// Update a ticket via its Originator rules (For example Locate tickets have specific server-side pulls)
        /// </summary>
        /// <returns>The ticket.</returns>
        /// <param name="self">Self.</param>
        public static async Task UpdateTicket(ITicket self)
        {
            if (self is LocateTicket) {
                await LocateOrigin.UpdateTicket((LocateTicket)self);
            }
        }

        /// <summary>
        /// Gets the current count of tickets
        /// </summary>
        /// <returns>The ticket total.</returns>
        public async Task<int> GetTicketTotal()
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            return await TicketIndices.GetTotal();
        }

        /// <summary>
        /// Gets the count of tickets matching the given filter
        /// </summary>
        /// <returns>The ticket total.</returns>
        public async Task<int> GetTicketTotal(ITicketFilter filter)
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            return await TicketIndices.GetTotal(filter);
        }

        /// <summary>
        /// Gets the currently active ticket filter
        /// </summary>
        public static ITicketFilter CurrentFilter = null;

        /// <summary>
        /// Allows scrolling of the ticket database for the current ticket filter and page number
        /// </summary>
        /// <returns>The ticket page.</returns>
        /// <param name="page">Page.</param>
        /// <param name="perpage">Tickets per page.</param>
        public static async Task<List<ITicket>> GetTicketPage(int page, int perpage)
        {
            // Pages are taken through the static CurrentFilter, which may be null.
            if (!Initialized) {
                await InitializeDatabases();
            }
            // The index database is constructed without being opened, so it is opened on first
            // use.
            if (!TicketIndices.Opened) {
                await TicketIndices.Initialize();
            }
            return await TicketIndices.GetPageTickets(page, perpage, CurrentFilter);
        }

        /// <summary>
        /// Request the ticket indices from the servers, syncing user ticket indices with
        /// currently open and active tickets
        /// </summary>
        /// <returns>The ticket indices.</returns>
        public static async Task<int> DownloadTicketIndices()
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            if (!TicketIndices.Opened) {
                await TicketIndices.Initialize();
            }
            int newTickets = 0;
            TicketsController tc = new TicketsController();
            GeneralResult gr = await tc.GetTicketIndices();
            if (gr != null) {
                if (gr.Status == GeneralStatus.OK) {
                    ListResponse<TicketIndexResponse> resp = (ListResponse<TicketIndexResponse>)gr.Response;
                    // Mark-and-sweep: every local index is flagged here. Each index the server
                    // still reports is unflagged below. Whatever stays flagged is deleted at the
                    // end. An OK result with a null response leaves every index flagged, so all of
                    // them are removed.
                    await TicketIndices.FlagAll();
                    // Orders are numbered per priority, starting at priority × 10000 and rising by
                    // one per index. Priority 2 gives 20000, 20001, 20002, so sorting by Order
                    // puts lower priority numbers first. The counter is shared across origins, so
                    // the same priority in a later origin continues the sequence. A priority with
                    // 10000 or more indices runs into the next priority's range.
                    Dictionary<int, int> pidx = new Dictionary<int, int>();
                    if (resp != null) {
                        foreach (TicketIndexResponse tr in resp.Items) {
                            foreach (TicketIndexResponse.TicketIndexPriority p in tr.Priorities) {
                                if (!pidx.ContainsKey(p.Priority)) {
                                    pidx.Add(p.Priority, p.Priority * 10000);
                                }
                                foreach (int i in p.Indices) {
                                    TicketIndex ti = await TicketIndices.Get(i);
                                    // Indices not yet known are stored with Downloaded false,
                                    // which is what puts them in the download queue. Only these
                                    // count toward the returned total. Known indices keep their
                                    // download state and only get a new Order.
                                    if (ti == null) {
                                        ti = new TicketIndex();
                                        ti.Index = i;
                                        ti.Downloaded = false;
                                        ti.Origin = tr.Origin;
                                        ti.Order = pidx[p.Priority];
                                        pidx[p.Priority] = pidx[p.Priority] + 1;
                                        newTickets++;
                                    } else {
                                        ti.Order = pidx[p.Priority];
                                        pidx[p.Priority] = pidx[p.Priority] + 1;
                                    }
                                    ti.Flagged = false;
                                    await TicketIndices.Update(ti);
                                }
                            }
                        }
                    }
                    // Ticket data is deleted before the index rows, so each row's Origin is still
                    // there to pick the database.
                    List<TicketIndex> unflagged = await TicketIndices.GetFlagged();
                    foreach (TicketIndex ui in unflagged) {
                        ITicketDatabase tdb = await GetDatabase(ui.Origin);
                        if (tdb != null)
                            await tdb.DeleteTicket(ui.Index);
                    }
                    await TicketIndices.DeleteFlagged();
                }
            }
            return newTickets;
        }

        /// <summary>
        /// Downloads the tickets according to a batching process.
        /// </summary>
        /// <returns>The tickets.</returns>
        public static async Task<int> DownloadTickets()
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            if (!TicketIndices.Opened) {
                await TicketIndices.Initialize();
            }
            TicketsController tc = new TicketsController();
            // Returns 0 straight away when nothing is queued, without contacting the server.
            int queueCount = await TicketIndices.GetQueueCount();
            if (queueCount <= 0)
                return 0;
            Dictionary<string, List<TicketIndex>> queue = new Dictionary<string, List<TicketIndex>>();
            TicketBatchRequest br = new TicketBatchRequest();
            try {
                // At most 20 queued indices per call, grouped into one batch item per origin. If
                // reading the queue throws, the batch built so far, possibly empty, is still sent.
                List<TicketIndex> queued = await TicketIndices.GetQueued(20);
                foreach (TicketIndex i in queued) {
                    if (!queue.ContainsKey(i.Origin)) {
                        queue.Add(i.Origin, new List<TicketIndex>());
                    }
                    queue[i.Origin].Add(i);
                }
                foreach (string o in queue.Keys) {
                    TicketBatchItem item = new TicketBatchItem();
                    item.Origin = o;
                    foreach (TicketIndex i in queue[o]) {
                        item.Indices.Add(i.Index);
                    }
                    br.Items.Add(item);
                }
            } catch (Exception ex) {
                Polaris.Log(ex, "Could not get queued ticket indices...");
            }
            try {
                GeneralResult batchTickets = await tc.GetTicketBatch(br);
                if (batchTickets != null) {
                    if (batchTickets.Status == GeneralStatus.OK) {
                        TicketBatchResponse bt = (TicketBatchResponse)batchTickets.Response;
                        if (bt != null) {
                            foreach (TicketBatchResponseItem bti in bt.Items) {
                                ITicketDatabase ticketdb = await GetDatabase(bti.Origin);
                                try {
                                    if (ticketdb == null) {
                                        Polaris.Log(string.Format("Could not get ticket database for origin {0}",
                                            bti.Origin));
                                        continue;
                                    }
                                    foreach (ITicket t in bti.Tickets) {
                                        await ticketdb.WriteTicket(t);
                                        // Replaces the index row with one marked Downloaded,
                                        // carrying Order over from the stored row; other fields
                                        // take their defaults. If the stored row is missing, the
                                        // null dereference is caught below. The remaining tickets
                                        // of this origin are then skipped, while other origins
                                        // continue.
                                        await TicketIndices.Update(new TicketIndex() {
                                            Index = t.ID,
                                            Origin = bti.Origin,
                                            Order = (await TicketIndices.Get(t.ID)).Order,
                                            Downloaded = true
                                        });

                                    }
                                } catch (Exception ex) {
                                    Polaris.Log(ex, "Could not download ticket...");
                                }
                            }
                        } else {
                            // -1 means the server gave no usable batch. Otherwise the method
                            // returns the count still queued, so callers can repeat until it
                            // reaches 0.
                            return -1;
                        }
                    } else {
                        return -1;
                    }
                } else {
                    return -1;
                }
            } catch (Exception ex) {
                Polaris.Log(ex, "Could not get ticket batch");
                // A failed request returns the remaining queue count, not -1.
                return await TicketIndices.GetQueueCount();
            }
            return await TicketIndices.GetQueueCount();
        }

        /// <summary>
        /// Gets all downloaded tickets
        /// </summary>
        /// <returns>The tickets.</returns>
        public static async Task<List<ITicket>> GetTickets()
        {
            return await GetTickets(new FilterAllTickets());
        }

        /// <summary>
        /// Gets the downloaded tickets using the given filter
        /// </summary>
        /// <returns>The tickets.</returns>
        /// <param name="filter">Filter.</param>
        public static async Task<List<ITicket>> GetTickets(ITicketFilter filter)
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            if (!TicketIndices.Opened) {
                await TicketIndices.Initialize();
            }
            return await TicketIndices.GetTickets(filter);
        }

        /// <summary>
        /// Gets a ticket database for a given originator type
        /// </summary>
        /// <returns>The database.</returns>
        /// <param name="origin">Origin.</param>
        public static async Task<ITicketDatabase> GetDatabase(string origin)
        {
            // Origin is matched case-insensitively after trimming, and a null origin throws here.
            // Unknown origins get a null entry in Databases and return null.
            origin = origin.ToUpper().Trim();
            if (!Databases.ContainsKey(origin)) {
                Databases.Add(origin, null);
            }
            // Ticket databases are created once per origin and reused until Shutdown clears the
            // map. Unlike GetResponseDatabase, this does not call InitializeDatabases, which
            // itself calls this method.
            switch (origin) {
                case "LOCATE":
                    {
                        if (Databases[origin] == null) {
                            Databases[origin] = new TicketDatabase<LocateTicket>("locate.db", false);
                        }
                        return Databases[origin];
                    }
                case "FREEFORM":
                    {
                        if (Databases[origin] == null) {
                            Databases[origin] = new TicketDatabase<FreeformTicket>("freeform.db", false);
                        }
                        return Databases[origin];
                    }
            }
            return null;
        }

        /// <summary>
        /// Gets a response database for a given originator type
        /// </summary>
        /// <returns>The response database.</returns>
        /// <param name="origin">Origin.</param>
        public static async Task<IResponseDatabase> GetResponseDatabase(string origin)
        {
            // This does not recurse because InitializeDatabases sets Initialized before it calls
            // this method.
            if (!Initialized) {
                await InitializeDatabases();
            }
            origin = origin.ToUpper().Trim();
            // Same normalisation and null-entry behaviour as GetDatabase.
            if (!ResponseDatabases.ContainsKey(origin)) {
                ResponseDatabases.Add(origin, null);
            }
            switch (origin) {
                case "LOCATE":
                    {
                        if (ResponseDatabases[origin] == null) {
                            ResponseDatabases[origin] = await (new ResponseDatabase<LocateTicketResponse>("response_locate.db", true)).Setup();
                        }
                        return ResponseDatabases[origin];
                    }
                case "FREEFORM":
                    {
                        if (ResponseDatabases[origin] == null) {
                            ResponseDatabases[origin] = await (new ResponseDatabase<FreeformTicketResponse>("response_freeform.db", true)).Setup();
                        }
                        return ResponseDatabases[origin];
                    }
            }
            return null;
        }

        /// <summary>
        /// Created by InitializeDatabases or lazily by GetAttachmentDatabase. Shutdown disposes it
        /// and sets it back to null.
        /// </summary>
        public static IAttachmentDatabase AttachmentDB = null;

        /// <summary>
        /// Gets the attachment database.
        /// </summary>
        /// <returns>The attachment database.</returns>
        public static async Task<IAttachmentDatabase> GetAttachmentDatabase()
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            if (AttachmentDB == null) {
                AttachmentDB = await (new AttachmentDatabase<Attachment>("attachments.db", true)).Setup();
            }
            return AttachmentDB;
        }

        /// <summary>
        /// Gets the origin info for an origin.
        /// </summary>
        /// <returns>The origin info.</returns>
        /// <param name="origin">Origin.</param>
        public static async Task<OriginDefinition> GetOriginInfo(string origin)
        {
            DatabaseController idc = new DatabaseController();
            // Reads the originator file on every call rather than using the Origins list loaded by
            // LoadOriginators.
            GeneralResult ogr = await idc.LoadOrFetchOriginators(Polaris.GetPath(Paths.OriginatorFile));
            if (ogr.Status != GeneralStatus.OK)
                return null;
            if (ogr.Status == GeneralStatus.OK) {
                ListResponse<OriginDefinition> defs = (ListResponse<OriginDefinition>)ogr.Response;
                if (defs != null) {
                    foreach (OriginDefinition od in defs.Items) {
                        if (od.Name.ToUpper().Trim() == origin.ToUpper().Trim()) {
                            return od;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Removes a response from the database
        /// </summary>
        /// <returns>The response.</returns>
        /// <param name="r">The response.</param>
        public static async Task RemoveResponse(IResponse r)
        {
            IResponseDatabase db = await GetResponseDatabase(r.Origin);
            if (db != null) {
                await db.DeleteResponse(r);
            }
        }

        /// <summary>
        /// Queues a response for transmission.
        /// </summary>
        /// <returns>The response.</returns>
        /// <param name="r">The response.</param>
        public static async Task QueueResponse(IResponse r)
        {
            IResponseDatabase db = await GetResponseDatabase(r.Origin);
            if (db != null) {
                await db.WriteResponse(r);
            }
        }

        /// <summary>
        /// Gets the queued responses for a given origin
        /// </summary>
        /// <returns>The queued responses.</returns>
        /// <param name="origin">Origin.</param>
        public static async Task<List<IResponse>> GetQueuedResponses(string origin)
        {
            try {
                IResponseDatabase db = await GetResponseDatabase(origin);
                if (db != null) {
                    return await db.GetAll();
                }
            } catch(Exception e) {
                System.Console.WriteLine(e.Message);
            }
            return new List<IResponse>();
        }

        /// <summary>
        /// Sends all responses for an origin, optionally calling a response process completion callback.
        /// </summary>
        /// <returns>The all responses.</returns>
        /// <param name="origin">Origin.</param>
        /// <param name="callback">Callback.</param>
        public static async Task SendAllResponses(string origin, Action<IResponse, bool, string> callback)
        {
            await SendAllResponsesExcept(origin, null, callback);
        }

        /// <summary>
        /// Sends all responses for an origin, except a given response, calling the
        /// completion callback as necessary.
        /// </summary>
        /// <returns>The all responses except.</returns>
        /// <param name="origin">Origin.</param>
        /// <param name="except">Except.</param>
        /// <param name="callback">Callback.</param>
        public static async Task<bool> SendAllResponsesExcept(string origin, IResponse except, Action<IResponse, bool, string> callback)
        {
            try {
                if (!Initialized) {
                    await InitializeDatabases();
                }
                IResponseDatabase db = await GetResponseDatabase(origin);
                if (db != null) {
                    List<IResponse> resplist = await db.GetAll();
                    ResponseController rc = new ResponseController();
                    ResponseBatchRequest rbr = new ResponseBatchRequest();
                    ResponseBatchItem item = new ResponseBatchItem() {
                        Origin = origin,
                        Responses = new List<IResponse>()
                    };
                    rbr.Items.Add(item);
                    // Every queued response for the origin goes into a single batch item, except
                    // the one whose ResponseID matches except.
                    foreach (IResponse r in resplist) {
                        if (except == null) {
                            item.Responses.Add(r);
                        } else if (except.ResponseID != r.ResponseID) {
                            item.Responses.Add(r);
                        }

                    }
                    GeneralResult gr = await rc.SendResponseBatch(rbr);
                    if (gr != null) {
                        if (gr.Status == GeneralStatus.OK) {
                            ResponseBatchResponse rbresp = (ResponseBatchResponse)gr.Response;
                            // Results are matched to queued responses by ResponseID, and results
                            // with no match are ignored. Each successful response is removed from
                            // the queue together with its ticket's attachments. The callback fires
                            // for every matched result, success or not.
                            foreach (ResponseBatchResponseItem rbri in rbresp.Items) {
                                foreach (ResponseResult rr in rbri.Results) {
                                    foreach (IResponse r in resplist) {
                                        if (r.ResponseID == rr.ID) {
                                            if (rr.Success) {
                                                await RemoveResponse(r);
                                                await RemoveAttachmentsForTicket(rr.TicketID);
                                            }
                                            if (callback != null)
                                                callback(r, rr.Success, rr.Success ? "Success" : "Failed");
                                            break;
                                        }
                                    };
                                }
                            };
                            // True means the server accepted the batch, not that every response
                            // succeeded. A null or non-OK result, a null database or an exception
                            // gives false.
                            return true;
                        }
                    }
                    return false;
                }
            } catch(Exception e) {
                System.Console.WriteLine(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Sets the ticket as Responded
        /// </summary>
        /// <returns>The ticket as responded.</returns>
        /// <param name="origin">Origin.</param>
        /// <param name="ticketID">Ticket ID.</param>
        public static async Task SetTicketAsResponded(string origin, long ticketID)
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            // Nothing happens when no index row exists for this origin and ticket ID.
            TicketIndex tickidx = await TicketIndices.Get(origin, ticketID);
            if (tickidx != null) {
                tickidx.Responded = true;
                await TicketIndices.Update(tickidx);
            }
        }

        /// <summary>
        /// Sends a response, on success, removes the response from the queue. Otherwise queued
        /// for later transmission attempt
        /// </summary>
        /// <returns>The response.</returns>
        /// <param name="r">The response.</param>
        public static async Task<bool> SendResponse(IResponse r)
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            // Queued first, so a response that is not confirmed stays stored for a later
            // SendAllResponses.
            await QueueResponse(r);
            ResponseController rc = new ResponseController();
            ResponseBatchRequest rbr = new ResponseBatchRequest();
            rbr.Items.Add(new ResponseBatchItem() {
                Origin = r.Origin,
                Responses = new List<IResponse>() { r }
            });
            GeneralResult gr = await rc.SendResponseBatch(rbr);
            bool allsuccess = false;
            if (gr != null) {
                if (gr.Status == GeneralStatus.OK) {
                    ResponseBatchResponse resp = (ResponseBatchResponse)gr.Response;

                    foreach (ResponseBatchResponseItem item in resp.Items) {
                        foreach (ResponseResult rr in item.Results) {
                            if (rr.ID == r.ResponseID) {
                                if (rr.Success) {
                                    await RemoveResponse(r);
                                    await RemoveAttachmentsForTicket(rr.TicketID);
                                    // A confirmed response returns here, before the ticket is
                                    // marked Responded below.
                                    return true;
                                } else {
                                    allsuccess = false;
                                }
                            }
                        }
                    }
                } else {
                    allsuccess = false;
                }
            } else {
                allsuccess = false;
            }
            // Reached only when the response was not confirmed.
            await SetTicketAsResponded(r.Origin, r.ID);
            if (allsuccess)
                return true;
            Polaris.Log("Could not send response, queuing for later...");
            return false;
        }

        /// <summary>
        /// Sends a list of responses.
        /// </summary>
        /// <returns>The responses.</returns>
        /// <param name="rlist">Response list.</param>
        public static async Task<bool> SendResponses(List<IResponse> rlist)
        {
            if (!Initialized) {
                await InitializeDatabases();
            }
            // rlist must hold at least one response, since rlist[0] is read below. The whole list
            // is sent under the first response's origin.
            foreach (IResponse r in rlist) {
                await QueueResponse(r);
            }
            ResponseController rc = new ResponseController();
            ResponseBatchRequest rbr = new ResponseBatchRequest();
            rbr.Items.Add(new ResponseBatchItem() {
                Origin = rlist[0].Origin,
                Responses = rlist
            });
            GeneralResult gr = await rc.SendResponseBatch(rbr);
            bool allsuccess = true;
            int confirmed = 0;
            if (gr != null) {
                if (gr.Status == GeneralStatus.OK) {
                    ResponseBatchResponse resp = (ResponseBatchResponse)gr.Response;

                    // confirmed counts successful results matched by ResponseID. True is returned
                    // only when every response in rlist was confirmed and none failed.
                    foreach (ResponseBatchResponseItem item in resp.Items) {
                        foreach (ResponseResult rr in item.Results) {
                            foreach (IResponse r in rlist) {
                                if (rr.ID == r.ResponseID) {
                                    if (rr.Success) {
                                        await RemoveResponse(r);
                                        await RemoveAttachmentsForTicket(rr.TicketID);
                                        confirmed++;
                                        break;
                                    } else {
                                        allsuccess = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                } else {
                    allsuccess = false;
                }
            } else {
                allsuccess = false;
            }
            // Every ticket in the list is marked Responded, whatever the send outcome.
            foreach (IResponse r in rlist) {
                await SetTicketAsResponded(r.Origin, r.ID);
            }
            if (allsuccess && confirmed == rlist.Count)
                return true;
            Polaris.Log("Could not send response, queuing for later...");
            return false;
        }

        /// <summary>
        /// The ticket databases by origin.
        /// </summary>
        public static Dictionary<string, ITicketDatabase> Databases = new Dictionary<string, ITicketDatabase>();

        /// <summary>
        /// The response databases by origin.
        /// </summary>
        public static Dictionary<string, IResponseDatabase> ResponseDatabases = new Dictionary<string, IResponseDatabase>();

        /// <summary>
        /// Handlers get the callback exactly as passed to SendAttachment, which may be null.
        /// </summary>
        public delegate void UploadAttachmentHandler(IAttachment attachment, Action<bool, string > callback);

        public static event UploadAttachmentHandler UploadAttachment;

        /// <summary>
        /// Sends the attachment.
        /// </summary>
        /// <param name="attachment">Attachment.</param>
        /// <param name="callback">Callback.</param>
        public static void SendAttachment(IAttachment attachment, Action<bool, string> callback = null)
        {
            // With no UploadAttachment subscriber, nothing is sent and the callback is never
            // called. The upload itself is done by the subscriber.
            if (attachment != null) {
                if (UploadAttachment != null) {
                    UploadAttachment(attachment, callback);
                }
            }
        }

        /// <summary>
        /// Starts uploads for the attachments returned by GetAttachments(10) without waiting for
        /// them. Results arrive through the callback, paired with their attachment.
        /// </summary>
        public static async Task SendAllAttachments(Action<IAttachment, bool, string> callback)
        {
            IAttachmentDatabase aDB = await GetAttachmentDatabase();
            if (aDB != null) {
                foreach ( IAttachment a in await aDB.GetAttachments(10)) {
                    SendAttachment(a, (bool wasSuccess, string txt) =>
                    {

                        if (callback != null) {
                            callback(a, wasSuccess, txt);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// except must not be null, because its AttachmentID is read for every attachment. Uploads
        /// start without being awaited.
        /// </summary>
        public static async Task SendAllAttachmentsExcept(IAttachment except, Action<IAttachment, bool, string> callback)
        {
            IAttachmentDatabase aDB = await GetAttachmentDatabase();
            if (aDB != null) {
                var attach = await aDB.GetAttachments(5);
                foreach (IAttachment a in attach) {
                    if (a.AttachmentID != except.AttachmentID) {
                        SendAttachment(a, (bool wasSuccess, string txt) => {

                            if (callback != null) {
                                callback(a, wasSuccess, txt);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Queues the attachment.
        /// </summary>
        /// <returns>The attachment.</returns>
        /// <param name="r">The attachment.</param>
        public static async Task QueueAttachment(IAttachment r)
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                await db.WriteAttachment(r);
            }
        }

        /// <summary>
        /// Removes the attachment.
        /// </summary>
        /// <returns>The attachment.</returns>
        /// <param name="r">The attachment.</param>
        public static async Task RemoveAttachment(IAttachment r)
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                // Marks the attachment deleted and stores it, rather than removing the row.
                r.Deleted = 1;
                await db.UpdateAttachment(r);
            }
        }

        /// <summary>
        /// Called after a confirmed response, keyed by the ticket ID the server returned.
        /// </summary>
        public static async Task RemoveAttachmentsForTicket(long TicketID)
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null ) {
                await db.RemoveAttachmentsForTicket(TicketID);
            }
        }

        public static async Task DeleteOldAttachments()
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                await db.DeleteOldAttachments();
            }
        }

        public static async Task FlushDeletedAttachments()
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                await db.FlushDeletedAttachments();
            }
        }

        /// <summary>
        /// Marks the attachment as uploaded or not.
        /// </summary>
        /// <returns>The uploaded.</returns>
        /// <param name="r">The attachment.</param>
        /// <param name="uploaded">If set to <c>true</c> uploaded.</param>
        public static async Task AttachmentUploaded(IAttachment r, bool uploaded = true)
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                // Stored as 1 or 0.
                r.Uploaded = (uploaded) ? 1 : 0;
                await db.UpdateAttachment(r);
            }
        }

        public static async Task<bool> TicketHasAttachments(ITicket ticket)
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                return await db.TicketHasAttachments(ticket.ID);
            }
            return false;
        }

        /// <summary>
        /// Gets the attachments for a given ticket
        /// </summary>
        /// <returns>The attachments for ticket.</returns>
        /// <param name="ticket">Ticket.</param>
        public static async Task<List<IAttachment>> GetAttachmentsForTicket(ITicket ticket)
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                return await db.GetAttachmentsForTicket(ticket.ID);
            }
            return null;
        }

        /// <summary>
        /// Gets the queued attachments.
        /// </summary>
        /// <returns>The queued attachments.</returns>
        public static async Task<List<IAttachment>> GetQueuedAttachments()
        {
            IAttachmentDatabase db = await GetAttachmentDatabase();
            if (db != null) {
                return await db.GetAttachments(0);
            }
            return null;
        }

    }
}
