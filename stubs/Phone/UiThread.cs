// Stand-in for Android's main looper: one dedicated thread that runs posted work in order, with a SynchronizationContext
// so that awaits made on it come back to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Handset
{
    sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        readonly Action<Exception> crashed;
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        int pending;

        // Marks the work the app starts from its UI thread: the mark flows with its tasks and awaits, so the phone can count
        // the worker threads busy with app code (a thread entering or leaving marked work is told through the handler).
        static readonly AsyncLocal<object> appWork = new AsyncLocal<object>(WorkerSwitched);
        static int appWorkers;
        [ThreadStatic] static bool inApp;

        /// <summary>Worker threads now running code the app started.</summary>
        public static int AppWorkers => Volatile.Read(ref appWorkers);

        static void WorkerSwitched(AsyncLocalValueChangedArgs<object> e)
        {
            bool now = e.CurrentValue != null && Thread.CurrentThread.IsThreadPoolThread;
            if (now == inApp) return;
            inApp = now;
            Interlocked.Add(ref appWorkers, now ? 1 : -1);
        }

        public UiThread(Action<Exception> crashed)
        {
            this.crashed = crashed;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        /// <summary>Nothing queued and nothing running.</summary>
        public bool Idle => Volatile.Read(ref pending) == 0;

        public bool Stopped => queue.IsAddingCompleted;

        /// <summary>Queues work; false when the app is gone (the work is dropped).</summary>
        public bool Post(Action work)
        {
            Interlocked.Increment(ref pending);
            try { queue.Add(work); return true; }
            catch (InvalidOperationException) { Interlocked.Decrement(ref pending); return false; }
        }

        /// <summary>
        /// Posted work runs on this thread; the base SynchronizationContext queues it to the thread
        /// pool instead. Once the app has stopped, the work is dropped without an error.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        /// <summary>
        /// Send runs d on this thread and waits, as app code. The base SynchronizationContext runs
        /// it on the calling thread.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; }, true);

        /// <summary>
        /// The copy is this same context, so copies still post to this thread; the base
        /// SynchronizationContext returns a new plain context.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs f on this thread and waits for it. With appCode, an exception is the app's (it ends the run) and is
        /// rethrown to the caller too; otherwise it only goes to the caller.</summary>
        public T Invoke<T>(Func<T> f, bool appCode, int timeoutMs = 10000)
        {
            if (IsCurrent)
                return f();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool queued = Post(() =>
            {
                T result;
                try { result = f(); }
                catch (Exception ex) { done.TrySetException(ex); if (appCode) throw; return; }
                done.TrySetResult(result);
            });
            try
            {
                if (queued && !done.Task.Wait(timeoutMs, stop.Token))
                    throw new TimeoutException("The app is not responding (its main thread is busy).");
            }
            catch (AggregateException) { }
            catch (OperationCanceledException) { }
            if (!done.Task.IsCompleted)
                throw new InvalidOperationException("The app is not running.");
            return done.Task.GetAwaiter().GetResult();
        }

        public void Stop()
        {
            queue.CompleteAdding();
            stop.Cancel();
        }

        void Loop()
        {
            SetSynchronizationContext(this);
            appWork.Value = this;
            foreach (var work in queue.GetConsumingEnumerable())
            {
                try { work(); }
                catch (Exception ex)
                {
                    Stop();
                    crashed(ex);
                    return;
                }
                finally { Interlocked.Decrement(ref pending); }
            }
        }
    }
}
