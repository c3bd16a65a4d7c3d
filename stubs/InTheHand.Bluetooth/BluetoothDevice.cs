// Stand-in for the InTheHand.Bluetooth BLE library, over simulated devices.
// The devices and the JSON format are described in SimulatedDevices.cs.
namespace InTheHand.Bluetooth
{
    /// <summary>
    /// One handle on a simulated device. Each discovery hands out a new object; objects for the
    /// same device share its link, but events go only to the objects that called ConnectAsync.
    /// </summary>
    public class BluetoothDevice
    {
        internal readonly SimDevice Sim;

        internal BluetoothDevice(SimDevice sim)
        {
            Sim = sim;
            Gatt = new RemoteGattServer(this);
        }

        public string Id => Sim.Id;

        public string Name => Sim.Name;

        public RemoteGattServer Gatt { get; }

        /// <summary>Sender is this device, the args are a ConnectionChangedEventArgs.</summary>
        public event EventHandler ConnectionChanged;

        public event EventHandler GattServerDisconnected;

        internal void RaiseConnectionChanged(string state)
        {
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(state, Id));
        }

        internal void RaiseDisconnected()
        {
            RaiseConnectionChanged(BluetoothConnectionState.Disconnected);
            GattServerDisconnected?.Invoke(this, EventArgs.Empty);
        }

        public class ConnectionChangedEventArgs : EventArgs
        {
            public ConnectionChangedEventArgs(string newState, string bleDeviceId)
            {
                NewState = newState;
                BLEDeviceId = bleDeviceId;
            }

            /// <summary>"Connecting", "Connected", "Disconnecting" or "Disconnected".</summary>
            public string NewState { get; }

            /// <summary>The Id of the device.</summary>
            public string BLEDeviceId { get; }
        }

        public static class ConnectionState
        {
            public const string Connected = BluetoothConnectionState.Connected;
            public const string Connecting = BluetoothConnectionState.Connecting;
            public const string Disconnected = BluetoothConnectionState.Disconnected;
            public const string Disconnecting = BluetoothConnectionState.Disconnecting;
        }

        public static class ConnectionStates
        {
            public const string Connected = BluetoothConnectionState.Connected;
            public const string Connecting = BluetoothConnectionState.Connecting;
            public const string Disconnected = BluetoothConnectionState.Disconnected;
            public const string Disconnecting = BluetoothConnectionState.Disconnecting;
        }
    }

    /// <summary>The values of ConnectionChangedEventArgs.NewState.</summary>
    public static class BluetoothConnectionState
    {
        public const string Connected = "Connected";
        public const string Connecting = "Connecting";
        public const string Disconnected = "Disconnected";
        public const string Disconnecting = "Disconnecting";
    }

    /// <summary>The same values as BluetoothConnectionState, under the name some callers use.</summary>
    public static class ConnectionState
    {
        public const string Connected = BluetoothConnectionState.Connected;
        public const string Connecting = BluetoothConnectionState.Connecting;
        public const string Disconnected = BluetoothConnectionState.Disconnected;
        public const string Disconnecting = BluetoothConnectionState.Disconnecting;
    }
}
