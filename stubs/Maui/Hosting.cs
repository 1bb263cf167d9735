// Stand-in for MAUI's app host (Microsoft.Maui.Hosting, Microsoft.Maui.Controls.Hosting) and for the phone's
// UI thread: one thread with a SynchronizationContext, so async handlers and MainThread work run there.
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Hosting
{
    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    public sealed class MauiApp : IDisposable
    {
        MauiApp(IServiceProvider services) => Services = services;

        public IServiceProvider Services { get; }
        internal static IServiceProvider? CurrentServices { get; private set; }

        public static MauiAppBuilder CreateBuilder() => new();

        internal static MauiApp Create(IServiceCollection services)
        {
            var app = new MauiApp(services.BuildServiceProvider());
            CurrentServices = app.Services;
            return app;
        }

        public void Dispose() => (Services as IDisposable)?.Dispose();
    }

    public sealed class MauiAppBuilder
    {
        sealed class Fonts : IFontCollection
        {
            public IFontCollection AddFont(string filename, string? alias = null) => this;
        }

        public IServiceCollection Services { get; } = new ServiceCollection();

        public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configureDelegate)
        {
            configureDelegate(new Fonts());
            return this;
        }

        public MauiApp Build() => MauiApp.Create(Services);
    }

    /// <summary>The UI thread: runs posted work in order and knows when the UI has settled.</summary>
    public sealed class UiThread : SynchronizationContext, IDisposable
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
        readonly Thread _thread;
        readonly ActivityListener _http;
        int _operations, _httpRequests;
        volatile bool _busy;
        long _lastWork = Environment.TickCount64;

        public static new UiThread? Current { get; private set; }

        /// <summary>Errors that escaped a handler (on a phone they would end the app).</summary>
        public ConcurrentQueue<Exception> Errors { get; } = new();

        /// <summary>Set by the host: true while a page waits for the user (a modal page is open).</summary>
        public Func<bool> AwaitingUser { get; set; } = () => false;

        public UiThread()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _http = new ActivityListener
            {
                ShouldListenTo = s => s.Name == "System.Net.Http",
                Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
                ActivityStarted = _ => Interlocked.Increment(ref _httpRequests),
                ActivityStopped = _ => Interlocked.Decrement(ref _httpRequests),
            };
            ActivitySource.AddActivityListener(_http);
            Current = this;
            _thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == _thread;

        public override void Post(SendOrPostCallback d, object? state)
        {
            Interlocked.Exchange(ref _lastWork, Environment.TickCount64);
            if (!_queue.IsAddingCompleted) _queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (IsCurrent) { d(state); return; }
            Invoke(() => { d(state); return true; });
        }

        public override SynchronizationContext CreateCopy() => this;
        public override void OperationStarted() => Interlocked.Increment(ref _operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
            {
                _busy = true;
                try { callback(state); }
                catch (Exception ex) { Errors.Enqueue(ex); }
                finally
                {
                    _busy = false;
                    Interlocked.Exchange(ref _lastWork, Environment.TickCount64);
                }
            }
        }

        /// <summary>Runs a function on the UI thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            if (IsCurrent) return func();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(_ =>
            {
                try { done.SetResult(func()); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            return done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits until nothing is queued or running and no request is in flight, and either no async handler
        /// is still running or the remaining ones wait for the user on a modal page.
        /// </summary>
        public bool WaitSettled(int timeoutMs = 30000)
        {
            var start = Environment.TickCount64;
            while (Environment.TickCount64 - start < timeoutMs)
            {
                var idle = Environment.TickCount64 - Interlocked.Read(ref _lastWork);
                if (_queue.Count == 0 && !_busy && Volatile.Read(ref _httpRequests) <= 0 && idle >= 40)
                {
                    if (Volatile.Read(ref _operations) <= 0) return true;
                    if (idle >= 300 && Invoke(AwaitingUser)) return true;
                }
                Thread.Sleep(10);
            }
            return false;
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
            _http.Dispose();
            if (Current == this) Current = null;
        }
    }
}

namespace Microsoft.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        public static MauiAppBuilder UseMauiApp<TApp>(this MauiAppBuilder builder) where TApp : class, IApplication
        {
            builder.Services.AddSingleton<IApplication, TApp>();
            return builder;
        }
    }
}
