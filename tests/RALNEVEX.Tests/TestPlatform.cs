extern alias server;
using RALNEVEX.DataModels.Models;
using RALNEVEX.Host;
using server::RALNEVEX.PortalStub;
using static RALNEVEX.Dal;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALNEVEX.Tests
{
    /// <summary>
    /// One data folder and one portal replacement on 127.0.0.1 for the whole run; each test
    /// starts the app as stubs/Host does, pointed at the portal through its own Settings row.
    /// </summary>
    public static class TestPlatform
    {
        public static readonly string DataFolder = CreateDataFolder();

        static PortalServer portal;

        static string CreateDataFolder()
        {
            TaskScheduler.UnobservedTaskException += (s, e) => unobserved.Enqueue(e.Exception);
            var folder = Path.Combine(Path.GetTempPath(), "ralnevex-tests-" + Guid.NewGuid().ToString("N"));
            HostPlatform.Setup();
            HostPlatform.UseDataFolder(folder);
            return folder;
        }

        public static void Init() => _ = DataFolder;

        public static PortalServer Portal
        {
            get
            {
                Init();
                return portal ??= PortalServer.StartAsync("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "seed.json")).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Stores the portal's address as the app's setting, then starts the app.
        /// </summary>
        public static HostSession StartApp(string pageClass = null)
        {
            var url = Portal.Url;
            lock (dbLock) Conn.DeleteAll<Settings>();
            SettingsStore.SaveChanges(new Settings { SOEURL = url });
            return HostSession.Start(DataFolder, pageClass);
        }

        static readonly System.Collections.Concurrent.ConcurrentQueue<AggregateException> unobserved = new();

        /// <summary>
        /// Fails if a session's gate was released past its count in a task that nobody awaits:
        /// such a task's exception shows only once the task is collected.
        /// </summary>
        public static void AssertNoGateOverflow()
        {
            for (int i = 0; i < 2; i++) { GC.Collect(); GC.WaitForPendingFinalizers(); }
            Assert.DoesNotContain(unobserved, e => e.InnerExceptions.Any(x => x is SemaphoreFullException));
        }

        static readonly HashSet<object> watchedLists = new();
        static int listChangesOffTheUiThread;

        /// <summary>
        /// Watches every meter panel's list of readings (bound to the page) from now on.
        /// </summary>
        public static void WatchLists(HostSession app) => app.Run(() =>
        {
            Interlocked.Exchange(ref listChangesOffTheUiThread, 0);
            foreach (dynamic view in Devices.listOfDevices)
            {
                var list = (System.Collections.Specialized.INotifyCollectionChanged)view.LVViewData;
                if (watchedLists.Add(list))
                    list.CollectionChanged += (s, e) => { if (!MainThread.IsMainThread) Interlocked.Increment(ref listChangesOffTheUiThread); };
            }
        });

        /// <summary>Fails if a watched list changed off the UI thread.</summary>
        public static void AssertListsChangedOnTheUiThread() => Assert.Equal(0, listChangesOffTheUiThread);

        /// <summary>
        /// Polls until the condition holds, or fails after the timeout.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }
    }
}
