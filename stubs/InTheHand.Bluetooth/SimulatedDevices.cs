// Stand-in for the InTheHand.Bluetooth BLE library, over simulated devices.
// It has only the members the app calls, plus the loading of the simulated devices.
// It knows no meter's protocol: every byte a device reads or notifies comes from the device data.
//
// Where the devices come from
//   - The JSON file named by the environment variable BLE_DEVICES, read on first use.
//   - Or in code: SimulatedDevices.Load(json) / LoadFile(path) replace the devices (a scan that is
//     running goes on with the new ones); SimulatedDevices.Clear() removes them all and stops scanning.
//     Devices that are removed drop their link (Disconnected is raised as usual).
//
// JSON format (comments and trailing commas are allowed; property names are case-sensitive)
//   {
//     "advertiseIntervalMs": 500,              optional, default 500
//     "devices": [                             the top level may also be just this list
//       {
//         "name": "Generic Meter 01",           advertised name; optional, absent = a device with no name
//         "id": "SIM-0001",                     optional, default the name (one of the two is needed); BluetoothDevice.Id
//         "paired": false,                      optional; listed by GetPairedDevicesAsync from the start
//         "advertise": true,                    optional; false = found only via paired list / RequestDeviceAsync
//         "idleDisconnectMs": 1500,             optional, default 1500; 0 = never drops the link
//         "services": {
//           "180A": {                           service uuid: full form or short id ("180A", "0x180A")
//             "2A25": { "read": "53 4E 2D 30 31" }
//           },
//           "FFF0": {
//             "FFF1": {
//               "read": "01",                   returned by ReadValueAsync (empty when absent)
//               "notify": [ "AA 01" ],          sent once per connection when notifications start
//               "replies": [
//                 { "write": "10", "once": true, "notify": [ "81" ] },
//                 { "write": "20 01",
//                   "notify": [ "20 01 05",
//                               { "characteristic": "FFF2", "value": "0A 0B" } ] },
//                 { "write": "", "notify": [] }
//               ]
//             },
//             "FFF2": { }
//           }
//         }
//       }
//     ]
//   }
//
// Rules
//   - Hex may contain spaces, '-' or ':' between bytes.
//   - A write is accepted (returns true) and answered by the first reply of that characteristic whose
//     "write" is a prefix of the written bytes ("" matches any write); no matching reply = no answer.
//     A reply can be used any number of times, unless "once": true, then only once per connection.
//   - A notify item is a hex string (notified on the same characteristic) or an object with "value"
//     and "characteristic" (looked up in the same service first, then in any service of the device).
//   - Notifications are raised one after another, in order, on a background thread, and only on a
//     characteristic whose notifications were started in that connection; otherwise they are dropped.
//   - ConnectAsync sets IsConnected and raises ConnectionChanged "Connecting" then "Connected" on the
//     same background queue. The device drops the link itself after idleDisconnectMs without a
//     read, write or notification: IsConnected false, ConnectionChanged "Disconnected",
//     GattServerDisconnected. A device that has been connected is listed as paired from then on.
//   - After RequestLEScanAsync, every device that advertises and is not connected is advertised
//     every advertiseIntervalMs, each time as a new BluetoothDevice object (same Id, same link).
using System.Text;
using System.Text.Json;

namespace InTheHand.Bluetooth
{
    public static class SimulatedDevices
    {
        public const int DefaultAdvertiseIntervalMs = 500;
        public const int DefaultIdleDisconnectMs = 1500;

        private static readonly object gate = new object();
        private static List<SimDevice> devices = new List<SimDevice>();
        private static bool loaded;
        private static int advertiseIntervalMs = DefaultAdvertiseIntervalMs;

        /// <summary>Replaces the simulated devices with the ones in the JSON text.</summary>
        public static void Load(string json)
        {
            var parsed = Parse(json, out int interval);
            List<SimDevice> old;
            lock (gate)
            {
                old = devices;
                devices = parsed;
                advertiseIntervalMs = interval;
                loaded = true;
            }
            foreach (var device in old)
            {
                device.Remove();
            }
        }

        /// <summary>Replaces the simulated devices with the ones in a JSON file.</summary>
        public static void LoadFile(string path)
        {
            Load(File.ReadAllText(path));
        }

        /// <summary>Removes every simulated device and stops scanning. BLE_DEVICES is not read again.</summary>
        public static void Clear()
        {
            List<SimDevice> old;
            lock (gate)
            {
                old = devices;
                devices = new List<SimDevice>();
                advertiseIntervalMs = DefaultAdvertiseIntervalMs;
                loaded = true;
            }
            Bluetooth.StopScan();
            foreach (var device in old)
            {
                device.Remove();
            }
        }

        internal static int AdvertiseIntervalMs
        {
            get { lock (gate) { return advertiseIntervalMs; } }
        }

        internal static List<SimDevice> All()
        {
            lock (gate)
            {
                if (!loaded)
                {
                    loaded = true;
                    string path = Environment.GetEnvironmentVariable("BLE_DEVICES");
                    if (!string.IsNullOrEmpty(path))
                    {
                        devices = Parse(File.ReadAllText(path), out advertiseIntervalMs);
                    }
                }
                return devices.ToList();
            }
        }

        private static List<SimDevice> Parse(string json, out int interval)
        {
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            };
            using var document = JsonDocument.Parse(json, options);
            var root = document.RootElement;
            var list = root;
            interval = DefaultAdvertiseIntervalMs;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("advertiseIntervalMs", out var value))
                {
                    interval = value.GetInt32();
                }
                if (!root.TryGetProperty("devices", out list))
                {
                    throw new FormatException("BLE devices: the JSON object has no \"devices\" list.");
                }
            }

            var result = new List<SimDevice>();
            foreach (var item in list.EnumerateArray())
            {
                result.Add(ParseDevice(item));
            }
            return result;
        }

        private static SimDevice ParseDevice(JsonElement json)
        {
            var device = new SimDevice();
            device.Name = GetString(json, "name", null);
            device.Id = GetString(json, "id", device.Name);
            if (device.Id == null)
            {
                throw new FormatException("BLE devices: a device has neither \"name\" nor \"id\".");
            }
            device.Paired = GetBool(json, "paired", false);
            device.Advertise = GetBool(json, "advertise", true);
            device.IdleDisconnectMs = json.TryGetProperty("idleDisconnectMs", out var idle) ? idle.GetInt32() : DefaultIdleDisconnectMs;

            if (json.TryGetProperty("services", out var services))
            {
                foreach (var serviceJson in services.EnumerateObject())
                {
                    var service = new SimService { Uuid = ParseUuid(serviceJson.Name) };
                    foreach (var characteristicJson in serviceJson.Value.EnumerateObject())
                    {
                        service.Characteristics.Add(ParseCharacteristic(service, characteristicJson.Name, characteristicJson.Value));
                    }
                    device.Services.Add(service);
                }
            }

            // Reply notifications name their characteristic by uuid: find it once all are known.
            foreach (var service in device.Services)
            {
                foreach (var characteristic in service.Characteristics)
                {
                    foreach (var reply in characteristic.Replies)
                    {
                        foreach (var packet in reply.Notify)
                        {
                            packet.Target = packet.TargetUuid == null ? characteristic : FindCharacteristic(device, service, packet.TargetUuid.Value);
                        }
                    }
                }
            }
            return device;
        }

        private static SimCharacteristic ParseCharacteristic(SimService service, string uuid, JsonElement json)
        {
            var characteristic = new SimCharacteristic { Service = service, Uuid = ParseUuid(uuid) };
            string read = GetString(json, "read", null);
            characteristic.Read = read == null ? new byte[0] : ParseHex(read);

            if (json.TryGetProperty("notify", out var notify))
            {
                foreach (var item in notify.EnumerateArray())
                {
                    characteristic.Notify.Add(ParseHex(item.GetString()));
                }
            }

            if (json.TryGetProperty("replies", out var replies))
            {
                foreach (var replyJson in replies.EnumerateArray())
                {
                    var reply = new SimReply
                    {
                        Write = ParseHex(GetString(replyJson, "write", "")),
                        Once = GetBool(replyJson, "once", false)
                    };
                    if (replyJson.TryGetProperty("notify", out var packets))
                    {
                        foreach (var packetJson in packets.EnumerateArray())
                        {
                            var packet = new SimPacket();
                            if (packetJson.ValueKind == JsonValueKind.String)
                            {
                                packet.Value = ParseHex(packetJson.GetString());
                            }
                            else
                            {
                                packet.Value = ParseHex(GetString(packetJson, "value", ""));
                                string target = GetString(packetJson, "characteristic", null);
                                if (target != null)
                                {
                                    packet.TargetUuid = ParseUuid(target);
                                }
                            }
                            reply.Notify.Add(packet);
                        }
                    }
                    characteristic.Replies.Add(reply);
                }
            }
            return characteristic;
        }

        private static SimCharacteristic FindCharacteristic(SimDevice device, SimService service, Guid uuid)
        {
            var found = service.Characteristics.FirstOrDefault(c => c.Uuid == uuid)
                ?? device.Services.SelectMany(s => s.Characteristics).FirstOrDefault(c => c.Uuid == uuid);
            if (found == null)
            {
                throw new FormatException($"BLE devices: device \"{device.Name}\" has no characteristic {uuid} for a reply.");
            }
            return found;
        }

        private static string GetString(JsonElement json, string name, string defaultValue)
        {
            return json.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.GetString() : defaultValue;
        }

        private static bool GetBool(JsonElement json, string name, bool defaultValue)
        {
            return json.TryGetProperty(name, out var value) ? value.GetBoolean() : defaultValue;
        }

        /// <summary>A full uuid, or a 4 or 8 hex digit short id ("2A18", "0x2A18") on the Bluetooth base uuid.</summary>
        internal static Guid ParseUuid(string text)
        {
            string s = text.Trim();
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(2);
            }
            if ((s.Length == 4 || s.Length == 8) && uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out uint shortId))
            {
                return new Guid(shortId, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5f, 0x9b, 0x34, 0xfb);
            }
            if (Guid.TryParse(s, out var uuid))
            {
                return uuid;
            }
            throw new FormatException($"BLE devices: \"{text}\" is not a uuid.");
        }

        /// <summary>Hex bytes; spaces, '-' and ':' between them are ignored.</summary>
        internal static byte[] ParseHex(string text)
        {
            var digits = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (!char.IsWhiteSpace(c) && c != '-' && c != ':')
                {
                    digits.Append(c);
                }
            }
            try
            {
                return Convert.FromHexString(digits.ToString());
            }
            catch (FormatException)
            {
                throw new FormatException($"BLE devices: \"{text}\" is not hex bytes.");
            }
        }
    }

    internal class SimService
    {
        public Guid Uuid;
        public List<SimCharacteristic> Characteristics = new List<SimCharacteristic>();
    }

    internal class SimCharacteristic
    {
        public SimService Service;
        public Guid Uuid;
        public byte[] Read;
        public List<byte[]> Notify = new List<byte[]>();
        public List<SimReply> Replies = new List<SimReply>();
    }

    internal class SimReply
    {
        public byte[] Write;
        public bool Once;
        public List<SimPacket> Notify = new List<SimPacket>();
    }

    internal class SimPacket
    {
        public Guid? TargetUuid;
        public SimCharacteristic Target;
        public byte[] Value;
    }

    /// <summary>One simulated device: its data, its link state and its event queue.</summary>
    internal class SimDevice
    {
        public string Name;
        public string Id;
        public bool Advertise;
        public int IdleDisconnectMs;
        public List<SimService> Services = new List<SimService>();

        public readonly object Gate = new object();
        private bool paired;
        private bool removed;
        private Link link;

        private readonly object queueGate = new object();
        private Task queueTail = Task.CompletedTask;

        public bool Paired
        {
            get { lock (Gate) { return paired; } }
            set { lock (Gate) { paired = value; } }
        }

        public bool IsConnected
        {
            get { lock (Gate) { return link != null; } }
        }

        /// <summary>The current link, or null when not connected.</summary>
        public Link CurrentLink
        {
            get { lock (Gate) { return link; } }
        }

        /// <summary>Runs the action after every action posted before it, on a background thread.</summary>
        public void Post(Action action)
        {
            lock (queueGate)
            {
                queueTail = queueTail.ContinueWith(_ => RunSafely(action), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        private static void RunSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[BLE stand-in] an event handler threw: " + e);
            }
        }

        public void Connect(BluetoothDevice caller)
        {
            lock (Gate)
            {
                if (removed)
                {
                    Post(() => caller.RaiseConnectionChanged(BluetoothConnectionState.Connecting));
                    Post(() => caller.RaiseDisconnected());
                    return;
                }
                if (link == null)
                {
                    link = new Link(this);
                    paired = true;
                }
                else if (link.Watchers.Contains(caller))
                {
                    return;
                }
                link.Watchers.Add(caller);
                link.Touch();
            }
            Post(() => caller.RaiseConnectionChanged(BluetoothConnectionState.Connecting));
            Post(() => caller.RaiseConnectionChanged(BluetoothConnectionState.Connected));
        }

        /// <summary>Ends the link: every device object that connected it gets Disconnected.</summary>
        public void Drop(Link ending)
        {
            List<BluetoothDevice> watchers;
            lock (Gate)
            {
                if (link != ending)
                {
                    return;
                }
                link = null;
                ending.Close();
                watchers = ending.Watchers.ToList();
            }
            foreach (var watcher in watchers)
            {
                Post(() => watcher.RaiseDisconnected());
            }
        }

        public void Remove()
        {
            Link current;
            lock (Gate)
            {
                removed = true;
                current = link;
            }
            if (current != null)
            {
                Drop(current);
            }
        }
    }

    /// <summary>One connection to a simulated device. Notification state lives here.</summary>
    internal class Link
    {
        public readonly SimDevice Device;
        public readonly List<BluetoothDevice> Watchers = new List<BluetoothDevice>();
        private readonly Timer idleTimer;
        private bool up = true;
        private readonly Dictionary<SimCharacteristic, Channel> channels = new Dictionary<SimCharacteristic, Channel>();
        private readonly HashSet<SimReply> usedReplies = new HashSet<SimReply>();

        public Link(SimDevice device)
        {
            Device = device;
            if (device.IdleDisconnectMs > 0)
            {
                idleTimer = new Timer(_ => Device.Drop(this));
            }
        }

        public bool IsUp
        {
            get { lock (Device.Gate) { return up; } }
        }

        /// <summary>Restarts the idle timer. Called under Device.Gate or takes it.</summary>
        public void Touch()
        {
            lock (Device.Gate)
            {
                if (up && idleTimer != null)
                {
                    idleTimer.Change(Device.IdleDisconnectMs, Timeout.Infinite);
                }
            }
        }

        public void Close()
        {
            lock (Device.Gate)
            {
                up = false;
                idleTimer?.Dispose();
            }
        }

        public Channel ChannelFor(SimCharacteristic characteristic)
        {
            lock (Device.Gate)
            {
                if (!channels.TryGetValue(characteristic, out var channel))
                {
                    channel = new Channel();
                    channels.Add(characteristic, channel);
                }
                return channel;
            }
        }

        public byte[] Read(SimCharacteristic characteristic)
        {
            if (!IsUp)
            {
                return new byte[0];
            }
            Touch();
            return (byte[])characteristic.Read.Clone();
        }

        public bool Write(SimCharacteristic characteristic, byte[] value)
        {
            SimReply reply;
            lock (Device.Gate)
            {
                if (!up)
                {
                    return false;
                }
                Touch();
                reply = characteristic.Replies.FirstOrDefault(r => StartsWith(value ?? new byte[0], r.Write) && !(r.Once && usedReplies.Contains(r)));
                if (reply == null)
                {
                    return true;
                }
                usedReplies.Add(reply);
            }
            foreach (var packet in reply.Notify)
            {
                Send(packet.Target, packet.Value);
            }
            return true;
        }

        public void StartNotifications(SimCharacteristic characteristic)
        {
            var channel = ChannelFor(characteristic);
            lock (Device.Gate)
            {
                if (!up || channel.Started)
                {
                    return;
                }
                channel.Started = true;
                Touch();
            }
            foreach (var value in characteristic.Notify)
            {
                Send(characteristic, value);
            }
        }

        private void Send(SimCharacteristic characteristic, byte[] value)
        {
            Touch();
            var channel = ChannelFor(characteristic);
            Device.Post(() =>
            {
                List<KeyValuePair<GattCharacteristic, EventHandler<GattCharacteristicValueChangedEventArgs>>> subscribers;
                lock (Device.Gate)
                {
                    // Sent while the link was up: delivered even if the link dropped meanwhile (its
                    // Disconnected follows on the same queue), as a phone delivers what it received.
                    if (!channel.Started)
                    {
                        return;
                    }
                    Touch();
                    subscribers = channel.Subscribers.ToList();
                }
                foreach (var subscriber in subscribers)
                {
                    subscriber.Value(subscriber.Key, new GattCharacteristicValueChangedEventArgs((byte[])value.Clone()));
                }
            });
        }

        private static bool StartsWith(byte[] value, byte[] prefix)
        {
            return value.Length >= prefix.Length && value.AsSpan(0, prefix.Length).SequenceEqual(prefix);
        }
    }

    /// <summary>Subscribers and started state of one characteristic in one connection.</summary>
    internal class Channel
    {
        public bool Started;
        public readonly List<KeyValuePair<GattCharacteristic, EventHandler<GattCharacteristicValueChangedEventArgs>>> Subscribers =
            new List<KeyValuePair<GattCharacteristic, EventHandler<GattCharacteristicValueChangedEventArgs>>>();
    }
}
