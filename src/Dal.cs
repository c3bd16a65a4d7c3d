using RALNEVEX.DataModels.ModelMethods;
using RALNEVEX.DataModels.Models;
using SQLite;

namespace RALNEVEX
{
    /// <summary>
    /// The app's one SQLite database, in the folder the registered IDevice gives, with one store
    /// per table (the members of DataModels.ISOBLEDBContext). The stores lock on dbLock.
    /// </summary>
    public static class Dal
    {
        public const string DatabaseFileName = "RALNEVEX.db3";

        public static readonly object dbLock = new object();

        static SQLiteConnection _conn;

        public static SQLiteConnection Conn
        {
            get
            {
                lock (dbLock)
                {
                    if (_conn == null)
                    {
                        var path = Path.Combine(DependencyService.Get<IDevice>().GetDocumentsPath(), DatabaseFileName);
                        var conn = new SQLiteConnection(path);
                        conn.CreateTable<Settings>();
                        conn.CreateTable<BLEPairedDevice>();
                        conn.CreateTable<Omron>();
                        conn.CreateTable<OneTouch>();
                        conn.CreateTable<BraviFen51_1490>();
                        conn.CreateTable<BraviFenTS42B>();
                        conn.CreateTable<BraviFen51_102>();
                        conn.CreateTable<ChoiceMMedMD300CI218>();
                        conn.CreateTable<OhCareLiteIGM_1003F>();
                        conn.CreateTable<ReliOnPremierBLU>();
                        conn.CreateTable<TrueMetrixAir>();
                        conn.CreateTable<ForaPremiumV10>();
                        _conn = conn;
                    }
                    return _conn;
                }
            }
        }

        public static OmronMethods OmronStore { get; } = new OmronMethods();
        public static OneTouchMethods OneTouchStore { get; } = new OneTouchMethods();
        public static BraviFen51_1490Methods BraviFen51_1490Store { get; } = new BraviFen51_1490Methods();
        public static BLEPairedDeviceMethods BLEPairedDeviceStore { get; } = new BLEPairedDeviceMethods();
        public static BraviFenTS42BMethods BraviFenTS42BStore { get; } = new BraviFenTS42BMethods();
        public static BraviFen51_102Methods BraviFen51_102Store { get; } = new BraviFen51_102Methods();
        public static ChoiceMMedMD300CI218Methods ChoiceMMedMD300CI218Store { get; } = new ChoiceMMedMD300CI218Methods();
        public static OhCareLiteIGM_1003FMethods OhCareLiteIGM_1003FStore { get; } = new OhCareLiteIGM_1003FMethods();
        public static ReliOnPremierBLUMethods ReliOnPremierBLUStore { get; } = new ReliOnPremierBLUMethods();
        public static TrueMetrixAirMethods TrueMetrixAirStore { get; } = new TrueMetrixAirMethods();
        public static ForaPremiumV10Methods ForaPremiumV10Store { get; } = new ForaPremiumV10Methods();
        public static SettingsMethods SettingsStore { get; } = new SettingsMethods();
    }
}
