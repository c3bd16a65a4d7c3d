/*
 * Drives a Bluetooth LE glucose meter. It finds the meter by name prefix, connects, and reads the
 * serial number. Unless pairing or assigning, it then subscribes to the glucose characteristics
 * and writes a command to the meter. Connection events steer the flow: a Connected event runs the
 * read sequence through a gate that drops new runs while one is active. A Disconnected event
 * cancels the wait on that run, then updates the status and, during pairing, records the pairing.
 * Each 13-byte notification is decoded into ViewData and passed to the DeviceView; the semaphores
 * and the continue flag are static, so every instance shares them.
 */
using InTheHand.Bluetooth;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
using static RALNEVEX.BLEDevices.StatusHandler;
using System;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static RALNEVEX.BLEDevices.TrueMetrixAir.DeviceView;

namespace RALNEVEX.BLEDevices.TrueMetrixAir
{
    public class Device : BLEDevice
    {
        /// <summary>
        /// Key under which a successful pairing is saved and looked up in BLEPairedDeviceStore.
        /// </summary>
        private string bleDeviceType = "TrueMetrixAir";

        public override string BLEDeviceType()
        {
            return bleDeviceType;
        }

        private DeviceView deviceView;
        private CancellationTokenSource semaphoreCancellationTokenSource;
        private static bool continueAfterSafeWait = true;
        /// <summary>
        /// Starts at 0 with a maximum of 1, so SafeWait blocks until something releases it once.
        /// </summary>
        private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Held for the whole of one run started by SemaphoreRejectTasksUntilMainCompleteHandler,
        /// so at most one run is active across all instances.
        /// </summary>
        private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Makes the check of semaphoreMain and its acquisition one step, so two Connected events
        /// cannot both see it free.
        /// </summary>
        private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by the Connecting event and cleared in PerformAdditionalDisconnectTasks; while it is
        /// true, ConnectBLE does not start another connect.
        /// </summary>
        bool Connecting = false;
        /// <summary>
        /// Kept between runs so GetGlucose can detach its handler from the previous connection's
        /// characteristics before subscribing again.
        /// </summary>
        GattCharacteristic characteristic2a52 = null;
        GattCharacteristic characteristic2a18 = null;
        GattCharacteristic characteristic2a34 = null;
        public bool isPairing;

        public Device(DeviceView deviceView) : base(deviceView)
        {
            this.deviceView = deviceView;
        }

        public override List<string> SupportedPrefixes()
        {
            // IsAnyPaired lower-cases device names before comparing, so these prefixes must stay
            // lower-case to match.
            var arr = new string[] {
               "trueair",
               "nipro"
            };
            return arr.ToList<string>();
        }

        public async Task LoadStore()
        {
            var pendingUploads = TrueMetrixAirStore.GetAllPendingUploads();
            foreach (var b in pendingUploads)
            {
                this.deviceView.AddCapturedViewData(new ViewData() { CaptureDateTime = b.CaptureDateTime, Glucose = b.Glucose, SerialNumber = b.SerialNumber, RawData = b.RawData, PatientID = b.PatientID }, true);
            }
        }

        public override async Task<bool> IsAnyPaired()
        {
            bool toReturn = false;

            // A stored pairing record answers without querying the platform's paired-device list.
            if (BLEPairedDeviceStore.HasItemWithBLEDeviceType(this.bleDeviceType))
            {
                toReturn = true;
            }
            else
            {

                try
                {
                    var pairedDevices = await Bluetooth.GetPairedDevicesAsync();
                    // Name matching is a case-insensitive prefix match against SupportedPrefixes.
                    // A device with no name is skipped; any exception reports nothing paired.
                    var item = pairedDevices.Where(x => SupportedPrefixes().Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault();

                    if (item != null)
                    {
                        toReturn = true;
                    }
                }
                catch (Exception ex)
                {
                    toReturn = false;
                }
            }
            return toReturn;
        }


        public override async Task StartListening()
        {
            bool availability = false;

            // Polls every 500 ms for as long as Bluetooth is unavailable, with no limit; the delay
            // also runs once after it becomes available.
            while (!availability)
            {
                viewPage.ChangeStatus(Strings.CheckingBluetooth);
                availability = await Bluetooth.GetAvailabilityAsync();
                await Task.Delay(500);
            }

            viewPage.ChangeStatus(Strings.Searching);

            Listener.TryAddDevice(this);
        }

        public void StopListening()
        {
        }

		/// <summary>
		/// Returns false once the current run has been cancelled through its token, so a caller can
		/// stop after waking.
		/// </summary>
		private async Task<bool> SafeWait()
		{
			await semaphoreSafeWait.WaitAsync();
			return continueAfterSafeWait;
		}

		async private Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
		{

			await semaphoreRejectTasksUntilComplete.WaitAsync();

			// A count of 0 means another run holds semaphoreMain; the new task is dropped, not
			// queued.
			if (semaphoreMain.CurrentCount != 0)
			{

				try
				{
					await semaphoreMain.WaitAsync();
					// The gate is released only after semaphoreMain is taken, so the next caller
					// already sees a count of 0.
					semaphoreRejectTasksUntilComplete.Release();
					continueAfterSafeWait = true;
					using (semaphoreCancellationTokenSource = new CancellationTokenSource())
					{
						var cancellationCompletionSource = new TaskCompletionSource<object>();
						// Cancel is triggered from the Disconnected event; the callback both ends
						// the wait below and makes SafeWait report false.
						semaphoreCancellationTokenSource.Token.Register(() =>
						{
							cancellationCompletionSource.TrySetCanceled();
							continueAfterSafeWait = false;
						});

						// Handled cancellation with cancellationCompletionSource;
						await Task.WhenAny(aTask.Invoke(), cancellationCompletionSource.Task);
					}
				}
				finally
				{
					semaphoreMain.Release();
				}
			}
			else
			{
				semaphoreRejectTasksUntilComplete.Release();
			}
		}

        public override async Task ConnectBLE(BluetoothDevice bleDevice)
        {
            if (!bleDevice.Gatt.IsConnected && !Connecting)
            {
                bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;

                await bleDevice.Gatt.ConnectAsync();
            }
        }

        void BleDevice_ConnectionChanged(object sender, System.EventArgs e)
        {
            BluetoothDevice? bleDevice = null;

            var connectionChangedArgs = e as BluetoothDevice.ConnectionChangedEventArgs;
            // States are matched by their string names; any other state falls through with no
            // action.
            switch (connectionChangedArgs.NewState)
            {
                case "Connected":
                    bleDevice = sender as BluetoothDevice;
                    // Not awaited, so the event handler returns at once while the gated run
                    // continues.
                    _ = SemaphoreRejectTasksUntilMainCompleteHandler(() => { return DoIt(bleDevice); });
                    break;
                case "Connecting":
                    this.Connecting = true;
                    break;
                case "Disconnected":

                    try
                    {   
                        // Cancel can throw if the last run's source was already disposed by its
                        // using block; the catch absorbs that, and the finally still runs the
                        // disconnect steps.
                        semaphoreCancellationTokenSource?.Cancel();
                    }
                    catch(Exception ex)
                    {

                    }
                    finally
                    {
                        _ = PerformAdditionalDisconnectTasks(connectionChangedArgs.BLEDeviceId);
                    }
                    break;
                case "Disconnecting":
                    break;
            }
        }

        async Task DoIt(BluetoothDevice? bleDevice)
        {
            if (bleDevice.Gatt.IsConnected)
            {
                await AssociateSerialNumber(bleDevice);

                // Pairing and serial-number assignment only need the serial number, so the glucose
                // subscription is skipped for them.
                if (!this.isAssigning && !this.isPairing)
                {
                    await GetGlucose(bleDevice);
                }
            }
        }

        async Task AssociateSerialNumber(BluetoothDevice? bleDevice)
        {
            try
            {
                // Reads the standard Device Information service's Serial Number String; on any
                // error it is logged and deviceSerialNumber keeps its previous value.
                var deviceInformationService = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var serialNumberCharacteristic = await deviceInformationService.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
                byte[] data = await serialNumberCharacteristic.ReadValueAsync();
                deviceSerialNumber = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                viewPage.ChangeStatus(Strings.Connected.Value + ": " + deviceSerialNumber, false);
            }
            catch(Exception e)
            {
                VSAppCenter.TrackError(e, new Dictionary<string, string>());
            }
        }

        async Task GetGlucose(BluetoothDevice device)
        { 
            try
            {
                // On the first run the field is null, so the NullReferenceException is swallowed;
                // on later runs this stops the handler being attached twice.
                characteristic2a52.CharacteristicValueChanged -= CharacteristicValueChanged;
                characteristic2a52 = null;
            }
            catch (Exception ex) { }

            // Standard Glucose service; all three characteristics below share one handler, so only
            // payload length tells their data apart.
            var service = await device.Gatt.GetPrimaryServiceAsync(new Guid("00001808-0000-1000-8000-00805F9B34FB"));
            characteristic2a52 = await service.GetCharacteristicAsync(new Guid("00002a52-0000-1000-8000-00805f9b34fb"));
            characteristic2a52.CharacteristicValueChanged += CharacteristicValueChanged;
            await characteristic2a52.StartNotificationsAsync();

            try
            {
                characteristic2a18.CharacteristicValueChanged -= CharacteristicValueChanged;
                characteristic2a18 = null;
            }
            catch (Exception ex) { }

            characteristic2a18 = await service.GetCharacteristicAsync(new Guid("00002a18-0000-1000-8000-00805f9b34fb"));
            characteristic2a18.CharacteristicValueChanged += CharacteristicValueChanged;
            await characteristic2a18.StartNotificationsAsync();

            try
            {
                characteristic2a34.CharacteristicValueChanged -= CharacteristicValueChanged;
                characteristic2a34 = null;
            }
            catch (Exception ex) { }

            characteristic2a34 = await service.GetCharacteristicAsync(new Guid("00002a34-0000-1000-8000-00805f9b34fb"));
            characteristic2a34.CharacteristicValueChanged += CharacteristicValueChanged;
            await characteristic2a34.StartNotificationsAsync();


            
            // Fetches the same characteristic again for the write; the write is sent only after
            // all three subscriptions are active, so replies are not missed.
            var writeCharacteristic2a52 = await service.GetCharacteristicAsync(new Guid("00002a52-0000-1000-8000-00805f9b34fb"));


            byte[] command = { 0x01, 0x03, 0x01, 0x01, 0x00 };
            await writeCharacteristic2a52.WriteValueWithResponseAsync(command);
        }

        public bool isAssigning { get; set; }
        public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            this.isAssigning = true;
            StartListening();
        }

        public string deviceSerialNumber { get; internal set; }

        private DateTime DecodeDateTime(byte[] data)
        {
            // The year is bytes 3 and 4 padded to four bytes; on a little-endian host this equals
            // data[3] + data[4] * 256.
            int year = BitConverter.ToInt32(new byte[] { data[3], data[4], 0x00, 0x00 }, 0);
            int month = data[5];
            int day = data[6];
            int hours = data[7];
            int minutes = data[8];
            // The seconds are byte 9. An out-of-range month, day or hour makes the DateTime
            // constructor throw.
            int seconds = data[9];

            return new DateTime(year, month, day, hours, minutes, seconds);
        }

        public ViewData DecodeData(byte[] data)
        {
            var viewData = new DeviceView.ViewData();

            // Any other length returns an empty ViewData with no fields set.
            if (data.Length == 13)
            {
                viewData.RawData = data;
                viewData.CaptureDateTime = this.DecodeDateTime(data).ToString(MainPageOriginal.DateTimeDisplayFormat);
                // For example, data[10] = 4 and data[11] = 177 gives 4 + (177 - 176) * 256 = 260;
                // data[11] = 176 gives data[10] alone, and a value below 176 gives a negative
                // result.
                viewData.Glucose = data[10] + (data[11] - 176) * 256;
                viewData.SerialNumber = deviceSerialNumber;
                viewData.PatientID = this.PatientID;
            }

            return viewData;
        }


        async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
        {
            System.Console.WriteLine("Recieving TrueMetrixAir Reponse");
            // Only 13-byte payloads are decoded and added to the view; all others are just logged.
            if (e.Value.Length == 13)
            {
                var viewData = DecodeData(e.Value);

                if (e != null)
                {
                    deviceView.AddCapturedViewData(viewData, false);
                }
            }
            System.Console.WriteLine("Reponse TrueMetrixAir Parsed");
        }

        async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
        {
            this.Connecting = false;
            viewPage.ChangeStatus(Strings.Disconnected, false);

            // Pairing is judged after the disconnect, once the platform has had the chance to bond
            // with the meter.
            if (this.isPairing)
            {
                var deviceType = Microsoft.Maui.Controls.Device.RuntimePlatform;
                bool isSuccess = false;

                // iOS counts as success without a check, Android requires this device's id in the
                // platform's paired list, and any other platform fails.
                if (deviceType == Microsoft.Maui.Controls.Device.iOS)
                {
                    isSuccess = true;
                }
                else if (deviceType == Microsoft.Maui.Controls.Device.Android)
                {
                    var pairedDevices = await Bluetooth.GetPairedDevicesAsync();

                    if (pairedDevices != null && pairedDevices.Count > 0)
                    {
                        if (pairedDevices.Any(x => x.Id == bleDeviceId))
                        {
                            isSuccess = true;
                        }
                    }
                }
                if (isSuccess)
                {
                    // Only one record is saved per device type, so pairing again adds no
                    // duplicate.
                    if (!BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
                    {
                        var blePairedDevice = new BLEPairedDevice()
                        {
                            bleDeviceType = bleDeviceType,
                            DeviceType = "Glucose Meter"
                        };

                        BLEPairedDeviceStore.SaveChanges(blePairedDevice);
                    }

                    viewPage.ChangeStatus(Strings.PairSuccess,false);
                }
                else
                {
                    viewPage.ChangeStatus(Strings.SomethingWrong,false);
                }
            }
            else
            {
                viewPage.ChangeStatus(Strings.Searching);
            }
        }

        public override async Task StartPairing()
        {
            this.isPairing = true;
            // StartListening is not awaited, so this returns while the availability loop is still
            // running; DoIt later reads isPairing to skip the glucose download.
            StartListening();
        }
    }
}
