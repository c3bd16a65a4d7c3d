// The host that stands in for the Android phone platform to run the app on this machine:
// the process-wide part (UI loop thread and timers, named font sizes, IDevice, device info, launcher).
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace RALNEVEX.Host;

/// <summary>What the phone platform sets up once per process. Idempotent.</summary>
public static class HostPlatform
{
    static readonly object gate = new();
    static UiLoop loop;

    /// <summary>The UI loop thread (the app's main thread).</summary>
    public static UiLoop Loop { get { Setup(); return loop; } }

    /// <summary>The IDevice registered for the app; its documents folder follows the latest session.</summary>
    public static HostDevice Device { get; } = new HostDevice();

    /// <summary>Dispatcher provider (before MauiProgram.CreateMauiApp) and named sizes.</summary>
    public static void Setup()
    {
        lock (gate)
        {
            if (loop != null) return;
            loop = new UiLoop();
            loop.Unhandled += ex =>
            {
                if (HostSession.Current != null) HostSession.Current.PrintError(ex);
                else Console.Error.WriteLine("ui-loop: " + ex);
            };
            DispatcherProvider.SetCurrent(loop);
            DependencyService.RegisterSingleton<IFontNamedSizeService>(new NamedSizes());
        }
    }

    /// <summary>This machine as the app's IDevice, its documents folder = dataFolder (created if missing).</summary>
    public static void UseDataFolder(string dataFolder)
    {
        Device.DataFolder = Path.GetFullPath(dataFolder);
        Directory.CreateDirectory(Device.DataFolder);
        DependencyService.RegisterSingleton<RALNEVEX.IDevice>(Device);
    }

    /// <summary>Essentials that say Android and open URLs by printing them. Call after MauiApp.Build().</summary>
    public static void PlugEssentials()
    {
        SetInternal(typeof(DeviceInfo), "SetCurrent", new AndroidDeviceInfo());
        SetInternal(typeof(Launcher), "SetDefault", new PrintingLauncher());
    }

    static void SetInternal(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { implementation });
}

/// <summary>One UI thread with a queue and a SynchronizationContext, like the phone's main looper.</summary>
public sealed class UiLoop : IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;

    /// <summary>Exceptions nothing caught on the UI thread (async void handlers end here).</summary>
    public event Action<Exception> Unhandled;

    public UiLoop()
    {
        thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new Context(this));
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex)
                {
                    if (Unhandled != null) Unhandled(ex);
                    else Console.Error.WriteLine("ui-loop: " + ex);
                }
            }
        }) { IsBackground = true, Name = "ui-loop" };
        thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;
    public bool Dispatch(Action action) { queue.Add(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }
    public IDispatcherTimer CreateTimer() => new LoopTimer(this);
    public IDispatcher GetForCurrentThread() => this;

    /// <summary>Runs work on the UI thread and waits for it (inline when already there).</summary>
    public T Invoke<T>(Func<T> work)
    {
        if (!IsDispatchRequired) return work();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Runs async work on the UI thread; its awaits come back to the UI thread.</summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(async () => { try { done.SetResult(await work()); } catch (Exception ex) { done.SetException(ex); } });
        return done.Task;
    }

    sealed class Context : SynchronizationContext
    {
        readonly UiLoop owner;
        public Context(UiLoop owner) => this.owner = owner;
        public override void Post(SendOrPostCallback d, object state) => owner.Dispatch(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => owner.Invoke(() => { d(state); return 0; });
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Dispatcher timer whose Tick runs on the UI thread.</summary>
    sealed class LoopTimer : IDispatcherTimer
    {
        readonly UiLoop owner;
        Timer timer;
        public LoopTimer(UiLoop owner) => this.owner = owner;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;
        public void Start()
        {
            Stop();
            IsRunning = true;
            timer = new Timer(_ => owner.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }
        public void Stop() { IsRunning = false; timer?.Dispose(); timer = null; }
    }
}

/// <summary>XAML's named font sizes (FontSize="Title", "Large"...), Android's defaults.</summary>
sealed class NamedSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
        NamedSize.Body => 16, NamedSize.Header => 96, NamedSize.Title => 24, NamedSize.Subtitle => 16,
        NamedSize.Caption => 12, _ => 14,
    };
}

/// <summary>This machine as the app's IDevice: the documents folder is the session's data folder.</summary>
public sealed class HostDevice : RALNEVEX.IDevice
{
    public string DataFolder { get; set; }

    public string GetDocumentsPath()
    {
        Directory.CreateDirectory(DataFolder);
        return DataFolder;
    }
    public void HijackPairing() { }
    public void CheckForUpdate() { }
    public GridLength GetStatusBarHeight() => 0;
}

/// <summary>Device info that says Android phone, as the app's target.</summary>
sealed class AndroidDeviceInfo : IDeviceInfo
{
    public string Model => "Host";
    public string Manufacturer => "RALNEVEX host";
    public string Name => Environment.MachineName;
    public string VersionString => "14";
    public Version Version => new Version(14, 0);
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

/// <summary>Opens nothing: prints "open: &lt;url&gt;" in the current session.</summary>
sealed class PrintingLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri) { HostSession.Current?.Print("open: " + uri); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { HostSession.Current?.Print("open: " + request?.File?.FullPath); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}
