// Stand-in for the InTheHand.Bluetooth BLE library, over simulated devices.
// The devices and the JSON format are described in SimulatedDevices.cs.
namespace InTheHand.Bluetooth
{
    public static class Bluetooth
    {
        private static readonly object scanGate = new object();
        private static BluetoothLEScan currentScan;

        /// <summary>Raised for every simulated device that advertises while a scan runs.</summary>
        public static event EventHandler<BluetoothAdvertisingEvent> AdvertisementReceived;

        public static Task<bool> GetAvailabilityAsync()
        {
            return Task.FromResult(true);
        }

        public static Task<IReadOnlyCollection<BluetoothDevice>> GetPairedDevicesAsync()
        {
            IReadOnlyCollection<BluetoothDevice> paired = SimulatedDevices.All()
                .Where(d => d.Paired)
                .Select(d => new BluetoothDevice(d))
                .ToList();
            return Task.FromResult(paired);
        }

        /// <summary>The device picker: the first simulated device the options match, or null.</summary>
        public static Task<BluetoothDevice> RequestDeviceAsync(RequestDeviceOptions options)
        {
            BluetoothDevice picked = null;
            if (options != null && options.AcceptAllDevices)
            {
                var first = SimulatedDevices.All().FirstOrDefault();
                if (first != null)
                {
                    picked = new BluetoothDevice(first);
                }
            }
            return Task.FromResult(picked);
        }

        /// <summary>Starts advertising the simulated devices. A new scan replaces the one before.</summary>
        public static Task<BluetoothLEScan> RequestLEScanAsync()
        {
            var scan = new BluetoothLEScan();
            lock (scanGate)
            {
                currentScan?.Stop();
                currentScan = scan;
            }
            scan.Start();
            return Task.FromResult(scan);
        }

        internal static void StopScan()
        {
            lock (scanGate)
            {
                currentScan?.Stop();
                currentScan = null;
            }
        }

        internal static void RaiseAdvertisement(BluetoothDevice device)
        {
            var handlers = AdvertisementReceived;
            if (handlers == null)
            {
                return;
            }
            foreach (EventHandler<BluetoothAdvertisingEvent> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(null, new BluetoothAdvertisingEvent(device));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[BLE stand-in] an AdvertisementReceived handler threw: " + e);
                }
            }
        }
    }

    public class BluetoothLEScan
    {
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        internal BluetoothLEScan()
        {
        }

        /// <summary>Stops advertising for this scan.</summary>
        public void Stop()
        {
            stop.Cancel();
        }

        internal void Start()
        {
            Task.Run(() => AdvertiseAsync(stop.Token));
        }

        private static async Task AdvertiseAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var device in SimulatedDevices.All())
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    if (device.Advertise && !device.IsConnected)
                    {
                        Bluetooth.RaiseAdvertisement(new BluetoothDevice(device));
                    }
                }
                try
                {
                    await Task.Delay(SimulatedDevices.AdvertiseIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    public class BluetoothAdvertisingEvent : EventArgs
    {
        public BluetoothAdvertisingEvent(BluetoothDevice device)
        {
            Device = device;
        }

        public BluetoothDevice Device { get; }
    }

    public class RequestDeviceOptions
    {
        public bool AcceptAllDevices { get; set; }
    }
}
