using RALNEVEX.BLEDevices;

namespace RALNEVEX
{
    /// <summary>
    /// One view of each meter model, created once and shared by every page that lists meters.
    /// </summary>
    public static class Devices
    {
        public static List<ContentView> listOfDevices = new List<ContentView>
        {
            new BLEDevices.ForaPremiumV10.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.TrueMetrixAir.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.ReliOnPremierBLU.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.BraviFen51_1490.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.BraviFenTS42B.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.BraviFen51_102.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.ChoiceMMedMD300CI218.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.OhCareLiteIGM_1003F.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.OmronBP7450.DeviceView(BLEDevice.ViewMode.Connecting),
            new BLEDevices.OneTouchVerioFlex.DeviceView(BLEDevice.ViewMode.Connecting),
        };
    }
}
