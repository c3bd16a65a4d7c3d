using InTheHand.Bluetooth;
using RALNEVEX.BLEDevices;
using SYRETIX;

namespace RALNEVEX
{
    /// <summary>
    /// Scans BLE advertisements and hands a device whose lower-cased name starts with a registered
    /// device's prefix to that device's ConnectBLE, once per connection. After StopListener
    /// nothing is handed on until the next Init; Reset also forgets the registered devices.
    /// </summary>
    public static class Listener
    {
        static readonly List<BLEDevice> registered = new List<BLEDevice>();

        // Ids handed to a device and not yet disconnected.
        static readonly HashSet<string> handedOn = new HashSet<string>();

        static bool stopped;
        static bool scanning;

        public static void Init()
        {
            lock (registered)
            {
                stopped = false;
            }
            StartScan();
        }

        public static void StopListener()
        {
            lock (registered)
            {
                stopped = true;
                StopScan();
            }
        }

        public static void Reset()
        {
            lock (registered)
            {
                StopScan();
                stopped = false;
                registered.Clear();
                handedOn.Clear();
            }
        }

        /// <summary>
        /// Registers the device once, and starts scanning unless the listener was stopped.
        /// </summary>
        public static void TryAddDevice(BLEDevice device)
        {
            lock (registered)
            {
                if (!registered.Contains(device))
                {
                    registered.Add(device);
                }
                if (stopped)
                {
                    return;
                }
            }
            StartScan();
        }

        static void StartScan()
        {
            lock (registered)
            {
                if (scanning)
                {
                    return;
                }
                scanning = true;
                Bluetooth.AdvertisementReceived += OnAdvertisementReceived;
            }
            Bluetooth.RequestLEScanAsync();
        }

        static void StopScan()
        {
            scanning = false;
            Bluetooth.AdvertisementReceived -= OnAdvertisementReceived;
        }

        static async void OnAdvertisementReceived(object sender, BluetoothAdvertisingEvent e)
        {
            var found = e.Device;
            if (string.IsNullOrEmpty(found?.Name))
            {
                return;
            }

            var name = found.Name.ToLower();
            BLEDevice owner;
            lock (registered)
            {
                if (stopped || !scanning)
                {
                    return;
                }
                owner = registered.FirstOrDefault(d => d.SupportedPrefixes().Any(p => name.StartsWith(p)));
                if (owner == null || found.Gatt.IsConnected || !handedOn.Add(found.Id))
                {
                    return;
                }
            }

            var sawConnection = false;
            found.ConnectionChanged += (s, args) =>
            {
                sawConnection = true;
                if ((args as BluetoothDevice.ConnectionChangedEventArgs)?.NewState == BluetoothConnectionState.Disconnected)
                {
                    lock (registered) handedOn.Remove(found.Id);
                }
            };

            try
            {
                await owner.ConnectBLE(found);
            }
            catch (Exception ex)
            {
                UiLogger.Log("Listener: " + found.Name + ": " + ex.Message);
            }

            // A device that didn't take the connection may be handed on again.
            if (!sawConnection && !found.Gatt.IsConnected)
            {
                lock (registered) handedOn.Remove(found.Id);
            }
        }
    }
}
