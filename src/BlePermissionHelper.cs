using Microsoft.Maui.Devices;
using System;
using System.Threading.Tasks;

namespace RALNEVEX
{
    public static class BlePermissionHelper
    {
        /// <summary>Throws if BLE cannot operate. Call on app start / BT page.</summary>
        public static async Task EnsureAsync()
        {
            // Other platforms return without asking, so callers there never see an exception.
            if (DeviceInfo.Platform != DevicePlatform.Android)
                return;

            // Android 12+ introduced runtime‑permission for BLUETOOTH_SCAN|CONNECT
            if (DeviceInfo.Version.Major >= 12)
            {
                // Requests, not just checks, so the user may be prompted; any status except
                // Granted throws.
                var status = await Permissions.RequestAsync<Permissions.Bluetooth>();
                if (status != PermissionStatus.Granted)
                    throw new UnauthorizedAccessException("Bluetooth permission denied.");
            }
            else
            {
                // Pre‑12 requires fine location for scan
                var status = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
                // Before Android 12, scanning needs location access, so location is requested in
                // its place.
                if (status != PermissionStatus.Granted)
                    throw new UnauthorizedAccessException("Location permission denied.");
            }
        }
    }
}
