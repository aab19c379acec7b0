// Stand-in for the Android host's main (UI) thread: one thread that runs queued work in order,
// with a SynchronizationContext so that awaits in the app come back to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace draroTec.Host
{
    public sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        readonly Thread _thread;
        long _executed;

        public UiThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        /// <summary>How many queued actions have started so far.</summary>
        public long Executed => Interlocked.Read(ref _executed);

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        public void BeginInvoke(Action action) => _queue.Add(action);

        /// <summary>Runs the work on the UI thread and waits for it, the app's own awaits included.</summary>
        public T Invoke<T>(Func<Task<T>> work)
        {
            if (IsCurrent)
                throw new InvalidOperationException("Invoke from the UI thread would wait on itself.");
            var done = new TaskCompletionSource<T>();
            BeginInvoke(async () =>
            {
                try { done.SetResult(await work()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void Invoke(Func<Task> work) => Invoke(async () => { await work(); return true; });

        public T Invoke<T>(Func<T> work) => Invoke(() => Task.FromResult(work()));

        public void Invoke(Action work) => Invoke(() => { work(); return true; });

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                Interlocked.Increment(ref _executed);
                try { action(); }
                catch (Exception e) { Console.Error.WriteLine("UI thread: " + e); }
            }
        }
    }
}
