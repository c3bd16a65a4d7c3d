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
