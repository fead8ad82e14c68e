/*
 * Runs the first-time setup behind a page: the constructor starts one background task that loads
 * or fetches six datasets in a fixed order, then downloads tickets while showing progress, marks
 * the user logged in and switches to the ticket list. Each dataset goes through AttemptDownload,
 * which shows a ConnectionError modal and retries until the result is OK. The background task, the
 * back button and Cancel share one CancellationTokenSource. The task checks its token between
 * steps, and the back button uses it to stop the task before it returns to the login page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuataNex;
using Polaris;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TelriLor
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserSetup : ContentPage
    {
        /// <summary>
        /// The background setup task, kept so the back button can await it after cancelling.
        /// </summary>
        Task task;
        CancellationTokenSource cts;
        /// <summary>
        /// Token taken from cts, which the background task checks between steps.
        /// </summary>
        CancellationToken ct;
        /// <summary>
        /// With forceDownload true (the default), each dataset comes from a Fetch call; with false,
        /// the LoadOrFetch variant is used instead.
        /// </summary>
        public UserSetup(bool forceDownload = true)
        {
            InitializeComponent();

            backBtn.Clicked += this.onBackClicked;
            cts = new CancellationTokenSource();
            ct = cts.Token;
            task = Task.Run(async () =>
            {

                // One DatabaseController instance serves all six download steps.
                DatabaseController db = new DatabaseController();
                ct.ThrowIfCancellationRequested();

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                // Each AttemptDownload only returns once the step reports OK or cancellation
                // throws, so later steps start only after earlier ones succeed.
                await AttemptDownload(async () =>
                {
                    if (!forceDownload)
                    {
                        return await db.LoadOrFetchLocators(App.GetPath(Paths.LocatorsFile));
                    }
                    else
                    {
                        return await db.FetchLocators(App.GetPath(Paths.LocatorsFile));
                    }
                });

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                await AttemptDownload(async () =>
                {
                    if (!forceDownload)
                    {
                        return await db.LoadOrFetchOriginators(App.GetPath(Paths.OriginatorFile));
                    }
                    else
                    {
                        return await db.FetchOriginators(App.GetPath(Paths.OriginatorFile));
                    }
                });

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                await AttemptDownload(async () =>
                {
                    if (!forceDownload)
                    {
                        return await db.LoadOrFetchSettings(App.GetPath(Paths.SettingsFile));
                    }
                    else
                    {
                        return await db.FetchSettings(App.GetPath(Paths.SettingsFile));
                    }
                });

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                await AttemptDownload(async () =>
                {
                    if (!forceDownload)
                    {
                        return await db.LoadOrFetchResponses(App.GetPath(Paths.ResponseFile));
                    }
                    else
                    {
                        return await db.FetchResponses(App.GetPath(Paths.ResponseFile));
                    }
                });

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                await AttemptDownload(async () =>
                {
                    if (!forceDownload)
                    {
                        return await db.LoadOrFetchViews(App.GetPath(Paths.ViewsFile));
                    }
                    else
                    {
                        return await db.FetchViews(App.GetPath(Paths.ViewsFile));
                    }
                });

                if (ct.IsCancellationRequested)
                {
                    ct.ThrowIfCancellationRequested();
                }
                var holidays = await AttemptDownload(async () =>
                {
                    if (!forceDownload)
                    {
                        return await db.LoadOrFetchHolidays(App.GetPath(Paths.HolidaysFile));
                    }
                    else
                    {
                        return await db.FetchHolidays(App.GetPath(Paths.HolidaysFile));
                    }
                });
                // Holidays are passed to Holidays.Load only when a result exists and its status is
                // OK.
                if (holidays != null && holidays.Status == GeneralStatus.OK)
                {
                    Holidays.Load(holidays);
                }

                // Reads the same originator path that the second download step used.
                await TicketManager.LoadOriginators(App.GetPath(Paths.OriginatorFile));
                try
                {
                    // newtix is the total used as the denominator for the progress bar.
                    var newtix = await TicketManager.DownloadTicketIndices();
                    // UI controls are touched only through the main thread, because this code runs
                    // on a thread-pool task.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        progress.Progress = 0;
                        progress.IsVisible = true;
                        statuslbl.Text = "Downloading tickets...";
                    });
                    int n = 0;
                    do
                    {
                        if (ct.IsCancellationRequested)
                        {
                            ct.ThrowIfCancellationRequested();
                        }
                        // n is treated as the count still left. For example, with newtix 10 and n
                        // 6, sofar is 4 and the bar shows 0.4. The loop ends when n reaches 0.
                        n = await TicketManager.DownloadTickets();
                        int sofar = newtix - n;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            progress.Progress = (double)sofar / newtix;
                        });
                    }
                    while (n > 0);
                }
                catch (Exception ex)
                {
                    // Every failure in the ticket phase is recorded and then swallowed, including
                    // a cancellation thrown inside the loop.
                    App.TrackError(ex);
                }
                // Because the catch above swallows cancellation, this check stops a cancelled
                // setup before it marks the user logged in.
                ct.ThrowIfCancellationRequested();
                await Settings.Set("LoggedIn", true);

                Device.BeginInvokeOnMainThread(() =>
                {
                    cts.Dispose();
                    App.SetPage(new TicketListPage(false));
                });
            });
        }
        /// <summary>
        /// Cancels the setup first and awaits the task, so the task stops before LoggedIn is reset
        /// and the page changes. The cancellation exception from the await is discarded.
        /// </summary>
        async void onBackClicked(object sender, EventArgs e)
        {
            try
            {
                cts.Cancel();
                await task;
            }
            catch (Exception)
            {
            }
            finally
            {
                cts.Dispose();
            }

            Settings.Set("LoggedIn", false);
            App.SetPage(new LoginPage.LoginPage());
        }
        /// <summary>
        /// Recursive retry: after a non-OK status, it waits for the error modal to close, checks
        /// for cancellation, then runs the same action again. There is no attempt limit, so only an
        /// OK result or cancellation ends the loop.
        /// </summary>
        public async Task<GeneralResult> AttemptDownload(Func<Task<GeneralResult>> action)
        {
            var response = await action.Invoke();
            if (response.Status != GeneralStatus.OK)
            {
                await PushAndAwaitModal(new ConnectionError(this));
                ct.ThrowIfCancellationRequested();
                return await this.AttemptDownload(action);
            }
            return response;
        }
        /// <summary>
        /// Requests cancellation of the token that the setup task and AttemptDownload check.
        /// </summary>
        public void Cancel()
        {
            cts.Cancel();
        }
        /// <summary>
        /// Pushes the page as a modal on the main thread and completes once that page fires
        /// Disappearing. It always returns true.
        /// </summary>
        public async Task<bool> PushAndAwaitModal(ContentPage p)
        {
            using EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The handler is attached before the push, so the Disappearing signal cannot be
                // missed.
                p.Disappearing += (sender, e) =>
                {
                    waitHandle.Set();
                };

                await this.Navigation.PushModalAsync(p);
            });

            // The blocking WaitOne runs on a thread-pool thread, so the caller waits
            // asynchronously. The using declaration disposes the handle only after this wait
            // returns.
            await Task.Run(() => waitHandle.WaitOne());
            return true;
        }
    }
}
