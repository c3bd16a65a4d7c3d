using RALNEVEX;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALNEVEX.Tests
{
    /// <summary>
    /// The app's database lives in the documents folder of the registered IDevice: one fresh
    /// folder for the whole run.
    /// </summary>
    public static class TestPlatform
    {
        public static readonly string DataFolder = CreateDataFolder();

        static string CreateDataFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ralnevex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            DependencyService.RegisterSingleton<IDevice>(new FolderDevice(folder));
            return folder;
        }

        public static void Init() => _ = DataFolder;

        class FolderDevice : IDevice
        {
            readonly string folder;
            public FolderDevice(string folder) => this.folder = folder;
            public string GetDocumentsPath() => folder;
            public void HijackPairing() { }
            public void CheckForUpdate() { }
            public GridLength GetStatusBarHeight() => 0;
        }
    }
}
