// Stand-in for the InTheHand.Bluetooth BLE library, over simulated devices.
// The devices and the JSON format are described in SimulatedDevices.cs.
namespace InTheHand.Bluetooth
{
    public class RemoteGattServer
    {
        private readonly BluetoothDevice device;

        internal RemoteGattServer(BluetoothDevice device)
        {
            this.device = device;
        }

        public bool IsConnected => device.Sim.IsConnected;

        /// <summary>Connects; ConnectionChanged (Connecting, Connected) follows on a background thread.</summary>
        public Task ConnectAsync()
        {
            device.Sim.Connect(device);
            return Task.CompletedTask;
        }

        /// <summary>The service with this uuid, or null. It talks over the link current now.</summary>
        public Task<GattService> GetPrimaryServiceAsync(BluetoothUuid service)
        {
            var found = device.Sim.Services.FirstOrDefault(s => s.Uuid == (Guid)service);
            return Task.FromResult(found == null ? null : new GattService(found, device.Sim.CurrentLink));
        }

        public Task<List<GattService>> GetPrimaryServicesAsync(BluetoothUuid? service = null)
        {
            var link = device.Sim.CurrentLink;
            var list = device.Sim.Services
                .Where(s => service == null || s.Uuid == (Guid)service.Value)
                .Select(s => new GattService(s, link))
                .ToList();
            return Task.FromResult(list);
        }
    }

    public class GattService
    {
        private readonly SimService service;
        private readonly Link link;

        internal GattService(SimService service, Link link)
        {
            this.service = service;
            this.link = link;
        }

        /// <summary>The characteristic with this uuid, or null.</summary>
        public Task<GattCharacteristic> GetCharacteristicAsync(BluetoothUuid characteristic)
        {
            var found = service.Characteristics.FirstOrDefault(c => c.Uuid == (Guid)characteristic);
            return Task.FromResult(found == null ? null : new GattCharacteristic(found, link));
        }
    }

    /// <summary>
    /// A characteristic seen through one connection. Objects for the same characteristic in the
    /// same connection share their subscribers. Once that connection has ended, reads return no
    /// bytes, writes return false and nothing is notified.
    /// </summary>
    public class GattCharacteristic
    {
        private readonly SimCharacteristic characteristic;
        private readonly Link link;

        internal GattCharacteristic(SimCharacteristic characteristic, Link link)
        {
            this.characteristic = characteristic;
            this.link = link;
        }

        public event EventHandler<GattCharacteristicValueChangedEventArgs> CharacteristicValueChanged
        {
            add
            {
                if (link == null || value == null)
                {
                    return;
                }
                var channel = link.ChannelFor(characteristic);
                lock (link.Device.Gate)
                {
                    channel.Subscribers.Add(new KeyValuePair<GattCharacteristic, EventHandler<GattCharacteristicValueChangedEventArgs>>(this, value));
                }
            }
            remove
            {
                if (link == null || value == null)
                {
                    return;
                }
                var channel = link.ChannelFor(characteristic);
                lock (link.Device.Gate)
                {
                    int index = channel.Subscribers.FindLastIndex(s => s.Value == value);
                    if (index >= 0)
                    {
                        channel.Subscribers.RemoveAt(index);
                    }
                }
            }
        }

        public async Task<byte[]> ReadValueAsync()
        {
            byte[] value = link == null ? new byte[0] : link.Read(characteristic);
            await Task.Yield();
            return value;
        }

        /// <summary>Returns true when the device accepted the write (always, while connected).</summary>
        public async Task<bool> WriteValueWithResponseAsync(byte[] value)
        {
            bool accepted = link != null && link.Write(characteristic, value);
            await Task.Yield();
            return accepted;
        }

        public async Task StartNotificationsAsync()
        {
            link?.StartNotifications(characteristic);
            await Task.Yield();
        }
    }

    public class GattCharacteristicValueChangedEventArgs : EventArgs
    {
        public GattCharacteristicValueChangedEventArgs(byte[] value)
        {
            Value = value;
        }

        public byte[] Value { get; }
    }

    /// <summary>A Bluetooth uuid; converts to and from Guid.</summary>
    public readonly struct BluetoothUuid : IEquatable<BluetoothUuid>
    {
        private readonly Guid value;

        public BluetoothUuid(Guid uuid)
        {
            value = uuid;
        }

        /// <summary>A 16-bit id on the Bluetooth base uuid 0000xxxx-0000-1000-8000-00805f9b34fb.</summary>
        public static BluetoothUuid FromShortId(ushort shortId)
        {
            return new Guid(shortId, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5f, 0x9b, 0x34, 0xfb);
        }

        public static implicit operator Guid(BluetoothUuid uuid) => uuid.value;

        public static implicit operator BluetoothUuid(Guid uuid) => new BluetoothUuid(uuid);

        public static bool operator ==(BluetoothUuid a, BluetoothUuid b) => a.value == b.value;

        public static bool operator !=(BluetoothUuid a, BluetoothUuid b) => a.value != b.value;

        public bool Equals(BluetoothUuid other) => value == other.value;

        public override bool Equals(object obj) => obj is BluetoothUuid other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => value.ToString();
    }
}
