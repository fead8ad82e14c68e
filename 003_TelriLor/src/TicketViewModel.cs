/*
 * Backs a ticket response screen: it builds one locate response per response group from the bound
 * memo, subcode, excavator and flag properties, sends them, and then swaps in a result page. UI
 * commands set EnableResponse to false and hand the work to a background task, and each exit path
 * sets it back to true. A local "history.db" database keeps subcode suggestions, which are loaded
 * at construction ordered by usage and counted up after each send, and a short list of recently
 * used response codes. Rerouting sends every sibling ticket with the same origin to the route
 * chosen on ResponseView, then updates the local copies when the server returns OK.
 */
using PolarisApi.Tickets;
using PolarisApi;
using PolarisApi.Responses;
using QuataNex.Controllers;
using QuataNex;
using Polaris;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Essentials;
using CarouselView.FormsPlugin.Abstractions;
using Polaris.Database;
using Polaris.Data;
using System.Timers;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Linq;

namespace TelriLor
{
    public class TicketViewModel : PolarisViewModel
    {
        /// <summary>
        /// Must be assigned before any command runs, because Respond and DoReroute read
        /// ResponseGroups, DestinationRoute and CurrentTicket from it without a null check.
        /// </summary>
        public ResponseView ResponseView { get; set; }

        private bool isresponding;
        private string memo;
        private string subcode;
        private string excavator;
        private bool showexcavator;
        private bool showsubcode;
        private string errormsg;
        private bool showerror;
        private bool ongoing;
        private bool onsite;
        private bool nobill;
        
        /// <summary>
        /// Wraps a suggestion string so it can be held in the bound Subcodes collection.
        /// </summary>
        public class SubcodeInfo
        {
            public string Text { get; set; }
            public SubcodeInfo(string txt)
            {
                Text = txt;
            }
        }

        /// <summary>
        /// Cleared and refilled on each call to LoadSubcodeSuggestions, in descending order of
        /// usage.
        /// </summary>
        public ObservableCollection<SubcodeInfo> Subcodes { get; set; }
        
        /// <summary>
        /// ShowSubcode is set to true before the load starts because LoadSubcodeSuggestions returns
        /// early when it is false. The load runs on Task.Run and is not awaited, so Subcodes may
        /// still be empty when the view first binds, and it is filled from a background thread.
        /// </summary>
        public TicketViewModel()
        {
            ResponseCommand = new Command(DoResponse);
            RerouteCommand = new Command(DoReroute);
            SelectResponseCommand = new Command((obj) => SelectResponse(obj));
            Subcodes = new ObservableCollection<SubcodeInfo>();
            ShowSubcode = true;
            Task.Run(async () =>
            {
                await LoadSubcodeSuggestions();
            });
        }

        /// <summary>
        /// Reads every stored suggestion, sorts it by UsageCount, and copies the non-empty subcode
        /// texts into Subcodes.
        /// </summary>
        public async Task LoadSubcodeSuggestions()
        {
            if (!ShowSubcode)
                return;

            using (var db = new GeneralDatabase<SubcodeSuggestion>("history.db"))
            {
                var results = await db.GetAll();
                //order by count desc
                results.Sort((a,b) =>
                {
                    return b.UsageCount.CompareTo(a.UsageCount);
                });

                Subcodes.Clear();
                if (results != null)
                {
                    foreach (var r in results)
                    {
                        // Entries that are null or have a null or empty subcode are skipped, so
                        // blank suggestions are never shown.
                        if (r != null && !string.IsNullOrEmpty(r.Subcode))
                            Subcodes.Add(new SubcodeInfo(r.Subcode));
                    }
                }

                db.Close();
            }
        }

        /// <summary>
        /// True while a send or a reroute is in progress. Setting this directly raises only the
        /// IsResponding notification, not EnableResponse.
        /// </summary>
        public bool IsResponding
        {
            get
            {
                return isresponding;
            }
            set
            {
                if (isresponding == value)
                    return;
                isresponding = value;
                OnPropertyChanged("IsResponding");
            }
        }

        /// <summary>
        /// The inverse of IsResponding. Its setter writes through IsResponding, so one assignment
        /// raises both property notifications.
        /// </summary>
        public bool EnableResponse
        {
            get
            {
                return !isresponding;
            }
            set
            {
                IsResponding = !value;
                OnPropertyChanged("EnableResponse");
            }
        }

        /// <summary>
        /// Like the other setters below, it returns early when the value is unchanged, so bindings
        /// get no notification for an identical assignment.
        /// </summary>
        public string Memo
        {
            get
            {
                return memo;
            }
            set
            {
                if (memo == value)
                    return;
                memo = value;
                OnPropertyChanged("Memo");
            }
        }

        public string Subcode
        {
            get
            {
                return subcode;
            }
            set
            {
                if (subcode == value)
                    return;
                subcode = value;
                OnPropertyChanged("Subcode");
            }
        }

        public bool ShowSubcode
        {
            get
            {
                return showsubcode;
            }
            set
            {
                if (showsubcode == value)
                    return;
                showsubcode = value;
                OnPropertyChanged("ShowSubcode");
            }
        }

        public string Excavator
        {
            get
            {
                return excavator;
            }
            set
            {
                if (excavator == value)
                    return;
                excavator = value;
                OnPropertyChanged("Excavator");
            }
        }
        public bool ShowExcavator
        {
            get
            {
                return showexcavator;
            }
            set
            {
                if (showexcavator == value)
                    return;
                showexcavator = value;
                OnPropertyChanged("ShowExcavator");
            }
        }
        public string ErrorMessage
        {
            get
            {
                return errormsg;
            }
            set
            {
                if (errormsg == value)
                    return;
                errormsg = value;
                OnPropertyChanged("ErrorMessage");
            }
        }

        public bool ShowError
        {
            get
            {
                return showerror;
            }
            set
            {
                if (showerror == value)
                    return;
                showerror = value;
                OnPropertyChanged("ShowError");
            }
        }

        public bool OnGoing
        {
            get
            {
                return ongoing;
            }
            set
            {
                if (ongoing == value)
                    return;
                ongoing = value;
                OnPropertyChanged("OnGoing");
            }
        }

        public bool OnSite
        {
            get
            {
                return onsite;
            }
            set
            {
                if (onsite == value)
                    return;
                onsite = value;
                OnPropertyChanged("OnSite");
            }
        }

        public bool NoBill
        {
            get
            {
                return nobill;
            }
            set
            {
                if (nobill == value)
                    return;
                nobill = value;
                OnPropertyChanged("NoBill");
            }
        }


        public Command ResponseCommand { get; set; } 
        public Command SelectResponseCommand { get; set; }
        public Command RerouteCommand { get; set; }

        /// <summary>
        /// Returns null after setting ErrorMessage and ShowError when a required picture is missing
        /// or a required excavator is blank. Callers treat null as "abort". Otherwise it returns a
        /// filled LocateTicketResponse.
        /// </summary>
        private async Task<PolarisApi.Responses.IResponse> CreateResponse(ITicket ticket, ResponseDefinition response)
        {
            if (response.RequiresPicture)
            {
                // The attachment check is made against TicketManager.CurrentTicket, not against
                // the ticket parameter.
                bool hasAttachment = await TicketManager.TicketHasAttachments(TicketManager.CurrentTicket);
                
                if (response.RequiresPicture && !hasAttachment)
                {
                    ErrorMessage = "You must attach a picture";
                    ShowError = true;
                    return null;
                }
            }

            LocateTicketResponse res = new LocateTicketResponse();
            // A null memo is sent as an empty string.
            res.Memo = Memo ?? "";
            // The subcode is only copied while the subcode field is shown, so a hidden field
            // leaves the response's default value.
            if (ShowSubcode)
            {
                res.Subcode = Subcode ?? "";
            }
            res.Response = response.Code;
            res.ResponseDate = DateTime.Now;
            if (ShowExcavator)
            {
                res.Excavator = Excavator ?? "";
                // Only null or empty values are rejected here. A value made only of spaces passes
                // this check.
                if (res.Excavator == "")
                {
                    ShowError = true;
                    ErrorMessage = "Excavator cannot be blank";
                    return null;
                }
            }
            res.ID = ticket.ID;
            res.Ongoing = OnGoing;
            res.OnSite = OnSite;
            res.NoBill = NoBill;
            var legend = TicketManager.GetTicketLegend(ticket);
            if (legend != null)
            {
                // The border colour is the legend colour darkened by lowering its luminosity by
                // 0.1. The fill and text colours are copied from the legend unchanged.
                var c = ColorUtils.FromHtml(legend.Color);
                c = c.AddLuminosity(-0.1);
                res.Color = legend.Color;
                res.TextColor = legend.TextColor;
                res.BorderColor = ColorUtils.ColorToHex(c);
            }
            res.Ticket = ticket.GetTitle();
            res.Description = ticket.GetDesc();          

            //get current location
            try
            {
                // Any failure to get a location is swallowed, and the response is still returned
                // without coordinates. Missing speed or course values become 0.
                var location = await LocationManager.GetLocation();
                if (location != null)
                {
                    res.Latitude = location.Latitude;
                    res.Longitude = location.Longitude;
                    res.Speed = location.Speed.HasValue ? location.Speed.Value : 0;
                    res.Bearing = location.Course.HasValue ? location.Course.Value : 0;
                }
            }
            catch (Exception) { }

            return res;
        }

        /// <summary>
        /// Wraps CreateResponse: on null it re-enables the response controls and returns null. On
        /// success it records the response code in the recent-responses table before returning.
        /// </summary>
        private async Task<PolarisApi.Responses.IResponse> Respond(ITicket ticket, ResponseDefinition re)
        {
            var response = await CreateResponse(ticket, re);
            if (response == null)
            {
                EnableResponse = true;
                return null;
            }

            // CreateResponse only ever builds LocateTicketResponse objects, which is what this
            // cast relies on.
            var lr = (LocateTicketResponse)response;
            if (lr != null)
            {
                try
                {
                    //remember the recent responses
                    using (var db = new GeneralDatabase<RecentResponse>("history.db"))
                    {                    
                        //get some previous responses
                        //pull up some other responses that have been used
                        var recentResponseList = await db.Query().Where(tr => tr.ResponseCode != lr.Response).OrderByDescending(tr=>tr.ID).Take(2).ToListAsync();
                        // The list ends up with at most three codes: the current code first, then
                        // the two highest-ID stored entries with a different code. Example: stored
                        // A(1), B(2), C(3) and responding B gives [B, C, A].
                        recentResponseList.Insert(0, new RecentResponse() { ResponseCode = lr.Response, Origin = "LOCATE" });
                        // The whole table is cleared and rewritten. Inserting in reverse order
                        // puts the current code in last, e.g. A, C, then B.
                        await db.DeleteAll();
                        for (int i= recentResponseList.Count-1;i >= 0;i--)
                        {
                            var rr = recentResponseList[i];
                            // Each entry's ID is set to -1 before it is re-inserted.
                            rr.ID = -1;
                            await db.Insert(rr);
                        }
                        db.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Failures in the history bookkeeping are only reported, and the response is
                    // still returned and sent.
                    App.TrackError(ex);
                }
            }

            return response;
        }

        //route all available tickets with the same origin
        private async Task RerouteAll(ITicket t)
        {
            // A null ticket makes this return at once, with no result page.
            if (t == null)
                return;

            bool success = false;
            string route = ResponseView.DestinationRoute;
            // With no destination route chosen, the controls are re-enabled and nothing is sent or
            // shown.
            if (string.IsNullOrEmpty(route))
            {
                EnableResponse = true;
                return;
            }
            TicketsController tc = new TicketsController();
            string origin = t.Origin;
            TicketBatchReroute req = new TicketBatchReroute();
            req.Route = route;
            // One batch item carries the ticket's origin and the IDs of every sibling that shares
            // that origin. Siblings from other origins are left out.
            TicketBatchItem bi = new TicketBatchItem() { Origin = origin, Indices = new List<long>() };
            var siblings = await TicketManager.GetTicketSiblings(t);
            if (siblings != null)
            {
                foreach(var s in siblings)
                {
                    if (s.Origin != origin) //not the right origin to reroute
                        continue;                    
                    bi.Indices.Add(s.ID);
                }
            }
            req.Items.Add(bi);
            var result = await tc.RerouteTickets(req);
            if (result != null)
            {
                // Local tickets are only given the new route when the server returns OK. A null
                // result or any other status shows the Error animation instead.
                if (result.Status == QuataNex.GeneralStatus.OK)
                {                    
                    success = true;
                    //update all the local tickets
                    foreach (var s in siblings ?? new List<ITicket>())
                    {
                        if (s.Origin != origin) //not the right origin to reroute
                            continue;
                        // The cast assumes every same-origin sibling is a LocateTicket.
                        var lt = (LocateTicket)s;
                        lt.Route = route;
                        await TicketManager.UpdateTicket(lt);
                    }
                }
            }

            //replace with accepted page
            Device.BeginInvokeOnMainThread(() =>
            {
                // Marshalled to the main thread because this method runs inside Task.Run.
                EnableResponse = true;
                App.SwitchPageModal(new ResponseResultPage(success ? ResponseResultView.Animations.Routed : ResponseResultView.Animations.Error));
            });
        }
        /// <summary>
        /// Validates the response groups and the location setting, builds one response per group,
        /// sends them as a batch, bumps the subcode's usage count, and then shows the result page.
        /// </summary>
        private async Task Respond()
        {
            // With no groups at all, the same message as for an unanswered group is shown.
            if (ResponseView.ResponseGroups.Count <= 0)
            {
                ErrorMessage = "All member codes need a response";
                ShowError = true;
                EnableResponse = true;
                return;
            }

            // The first group is kept so a failed send can be reported with its ticket title and
            // origin.
            var defGrp = ResponseView.ResponseGroups[0];
            foreach (var re in ResponseView.ResponseGroups)
            {
                if (re.Response == null)
                {
                    ErrorMessage = "All member codes need a response";
                    ShowError = true;
                    EnableResponse = true;
                    return;
                }
            }

            // When the ANDROID_REQUIRE_LOCATION setting is true and location services are off, the
            // user is sent to the EnableLocation page and nothing is sent.
            if (await TicketManager.GetSettingBool("ANDROID_REQUIRE_LOCATION", false))
            {
                if (!await LocationManager.IsEnabled())
                {
                    App.SwitchPageModal(new EnableLocation());
                    EnableResponse = true;
                    return;
                }
            }
            List<IResponse> responses = new List<IResponse>();
            foreach (var re in ResponseView.ResponseGroups)
            {
                // If any group fails validation, the whole batch is abandoned: earlier built
                // responses are discarded unsent, although their recent-response records were
                // already written. The inner Respond has already re-enabled the controls.
                var resp = await Respond(re.Ticket, re.Response);
                if (resp == null)
                    return;
                responses.Add(resp);
            }
            // The result only chooses between the Success and Queued animations. A false result
            // does not stop the subcode bookkeeping below.
            bool success = await TicketManager.SendResponses(responses);

            //remember this subcode
            try
            {
                // Runs whether or not the send succeeded. A new subcode is stored with count 1,
                // and an existing one goes up by one, for example from 4 to 5, which moves it up
                // the suggestion list on the next load.
                if (!string.IsNullOrEmpty(Subcode))
                {
                    using (var db = new GeneralDatabase<SubcodeSuggestion>("history.db"))
                    {
                        SubcodeSuggestion found = (await db.GetWhere(n => n.Subcode == Subcode)).FirstOrDefault();
                        if (found == null)
                        {
                            found = new SubcodeSuggestion();
                            found.Subcode = Subcode;
                            found.Origin = "LOCATE";
                            found.UsageCount = 1;
                            await db.Insert(found);
                        }
                        else
                        {
                            found.UsageCount += 1;
                            await db.Update(found);
                        }
                        db.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are reported and do not block the result page.
                App.TrackError(ex);
            }

            if (!success)
            {
                //did not return success to the server, failed to upload probably.
                if (defGrp != null)
                {
                    // Failed sends are recorded as an analytics event, with empty strings when the
                    // first group has no ticket.
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("RESPONSES FAILED", new Dictionary<string, string>()
                    {
                        { "Ticket", defGrp.Ticket != null ? defGrp.Ticket.GetTitle() : "" },
                        { "Origin", defGrp.Ticket != null ? defGrp.Ticket.Origin : "" }
                    });
                }
                else
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent("RESPONSES FAILED");
            }

            //replace with accepted page
            Device.BeginInvokeOnMainThread(() =>
            {
                EnableResponse = true;
                // False shows Queued rather than Error, unlike the reroute path.
                App.SwitchPageModal(new ResponseResultPage(success ? ResponseResultView.Animations.Success : ResponseResultView.Animations.Queued));
            });
        }

        /// <summary>
        /// Clears the error and disables responses before starting the reroute in the background
        /// for the view's current ticket.
        /// </summary>
        private void DoReroute()
        {
            EnableResponse = false;
            ShowError = false;
            Task.Run(async () =>
            {
                await RerouteAll(ResponseView.CurrentTicket);
            });
        }
        
        private void DoResponse()
        {
            // EnableResponse is set to false on the calling thread before the background task
            // starts, so bound controls show the busy state at once.
            EnableResponse = false;
            ShowError = false;
            Task.Run(async () =>
            {
                await Respond();
            });
        }

        private void SelectResponse(object obj)
        {
            
        }

        /// <summary>
        /// Pushes the response list as a modal page and waits for a choice. A chosen subcode is
        /// copied unless it is blank or "0", and excavator entry is shown or hidden to match the
        /// response. The modal is popped even when nothing was chosen, and null is returned in that
        /// case.
        /// </summary>
        public async Task<PolarisApi.ResponseDefinition> SelectResponseFor()
        {
            ResponseListPage rl = new ResponseListPage();
            await Application.Current.MainPage.Navigation.PushModalAsync(rl);
            var resp = await rl.WaitForResponse();
            if (resp != null)
            {
                if (!string.IsNullOrWhiteSpace(resp.SubCode) && resp.SubCode != "0")
                {
                    Subcode = resp.SubCode;
                }
                ShowExcavator = resp.RequiresExcavator;
            }
            await Application.Current.MainPage.Navigation.PopModalAsync();
            return resp;                 
        } 

        /// <summary>
        /// Same modal pattern as SelectResponseFor. It returns the chosen route string, or whatever
        /// the route page yields when nothing is picked.
        /// </summary>
        public async Task<string> SelectRouteFor()
        {
            RouteListPage rl = new RouteListPage();
            await Application.Current.MainPage.Navigation.PushModalAsync(rl);
            var resp = await rl.WaitForResponse();           
            await Application.Current.MainPage.Navigation.PopModalAsync();
            return resp;
        }
    }
}
