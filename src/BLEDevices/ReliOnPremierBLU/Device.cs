/*
 * Drives a Bluetooth LE glucose meter whose name starts with "relion": it waits for Bluetooth,
 * registers with the listener, connects, and on each Connected event runs one GATT session at a
 * time. A session reads the Device Information serial number, then either subscribes to the
 * Glucose service's characteristics and writes a request, or writes a pairing request. Incoming
 * 17-byte notifications are decoded and handed to the DeviceView. On disconnect the running
 * session is cancelled and, while pairing, the bond is checked and recorded once per device type;
 * isPairing and isAssigning choose the session's path.
 */
using RALNEVEX.DataModels.Models;
using System.Text;
using System.Web;
using InTheHand.Bluetooth;

namespace RALNEVEX.BLEDevices.ReliOnPremierBLU
{
	public class Device : BLEDevice
	{
		private string bleDeviceType = "ReliOnPremierBLU";
		public override string BLEDeviceType()
		{
			return bleDeviceType;
		}

		/// <summary>
		/// Receives every decoded reading through AddCapturedViewData, both those restored from the
		/// store and live ones.
		/// </summary>
		private DeviceView deviceView;
		/// <summary>
		/// Set when the link reports Connecting and cleared only on Disconnected, so ConnectBLE
		/// does not start a second connect meanwhile.
		/// </summary>
		private bool Connecting;
		/// <summary>
		/// Created fresh for each session; cancelling it on disconnect ends that session's wait.
		/// </summary>
		private CancellationTokenSource semaphoreCancellationTokenSource;
		public CancellationTokenSource cancelTokenSource2 = new CancellationTokenSource();
		/// <summary>
		/// These are static, so every Device instance shares them and only one session runs across
		/// all instances.
		/// </summary>
		private static bool continueAfterSafeWait = true;
		/// <summary>
		/// Starts at zero, so SafeWait blocks until something releases it.
		/// </summary>
		private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim(0, 1);
		private static SemaphoreSlim semaphoreMain = new SemaphoreSlim(1, 1);
		private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim(1, 1);

		public Device(DeviceView deviceView) : base(deviceView)
		{
			this.deviceView = deviceView;
		}

		public override List<string> SupportedPrefixes()
		{
			return new List<string> { "relion" };
		}

		/// <summary>
		/// Restores readings still pending upload into the view; isInitialLoad marks them as coming
		/// from storage rather than from the meter.
		/// </summary>
		public async Task LoadStore()
		{
			var list = RALNEVEX.Dal.ReliOnPremierBLUStore.GetAllPendingUploads();
			foreach (var item in list)
			{
				deviceView.AddCapturedViewData(new DeviceView.ViewData
				{
					CaptureDateTime = item.CaptureDateTime,
					Glucose = item.Glucose,
					SerialNumber = item.SerialNumber,
					RawData = item.RawData,
					PatientID = item.PatientID
				}, isInitialLoad: true);
			}
		}

		/// <summary>
		/// A saved pairing record for this device type wins; otherwise it falls back to the OS
		/// paired list, matching names case-insensitively against SupportedPrefixes, and any
		/// exception there counts as not paired.
		/// </summary>
		public override async Task<bool> IsAnyPaired()
		{
			bool result;

			var pairedSet = RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType);

			if (pairedSet)
			{
				result = true;
			}
			else
			{
				try
				{
					result = (await Bluetooth.GetPairedDevicesAsync()).Where(x => SupportedPrefixes().Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault() != null;
				}
				catch (Exception ex)
				{
					result = false;
				}
			}

			return result;
		}

		public override async Task StartListening()
		{
			bool availability = false;
			// Polls every 500 ms with no upper limit until the adapter reports available.
			while (!availability)
			{
				viewPage.ChangeStatus(StatusHandler.Strings.CheckingBluetooth, true);
				availability = await Bluetooth.GetAvailabilityAsync();
				await Task.Delay(500);
			}

			viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
			RALNEVEX.Listener.TryAddDevice(this);
		}

		public void StopListening()
		{

		}

		/// <summary>
		/// The handler is attached before connecting so the Connected event that starts the session
		/// is not missed.
		/// </summary>
		public override async Task ConnectBLE(BluetoothDevice bleDevice)
		{
			if (!bleDevice.Gatt.IsConnected && !Connecting)
			{
				bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;
				await bleDevice.Gatt.ConnectAsync();
			}
		}


		private void BleDevice_ConnectionChanged(object sender, EventArgs e)
		{
			BluetoothDevice bleDevice = null;
			var args = e as BluetoothDevice.ConnectionChangedEventArgs;
			switch (args.NewState)
			{
				case BluetoothDevice.ConnectionState.Connected:
					{
						bleDevice = sender as BluetoothDevice;
						// The session is handed to the gatekeeper, which drops it if another
						// session is still running.
						SemaphoreRejectTasksUntilMainCompleteHandler(async () => await DoIt(bleDevice));
						break;
					}
				case BluetoothDevice.ConnectionState.Connecting:
					{
						Connecting = true;
						break;
					}
				case BluetoothDevice.ConnectionState.Disconnected:
					{
						try
						{
							// Completes the running session's wait so semaphoreMain is released
							// even if its GATT calls never return.
							semaphoreCancellationTokenSource?.Cancel();
						}
						catch (Exception ex)
						{
						}
						finally
						{
							PerformAdditionalDisconnectTasks(args.BLEDeviceId);
						}
						break;
					}
				case BluetoothDevice.ConnectionState.Disconnecting:
					{
						break;
					}
			}
		}

		private async Task PerformAdditionalDisconnectTasks(string bleDeviceId)
		{
			Connecting = false;
			viewPage.ChangeStatus(StatusHandler.Strings.Disconnected, false);
			// Only in pairing mode is the disconnect judged as a pairing outcome; otherwise the
			// meter goes back to searching.
			if (isPairing)
			{
				bool isSuccess = false;
				// On iOS the outcome is accepted as success; on Android the device id must appear
				// in the OS paired list; any other platform reports failure.
				if (Microsoft.Maui.Controls.Device.RuntimePlatform == "iOS")
				{
					isSuccess = true;
				}
				else if (Microsoft.Maui.Controls.Device.RuntimePlatform == "Android")
				{
					var list = await Bluetooth.GetPairedDevicesAsync();

					if (list != null && list.Count > 0 && list.Any(x => x.Id == bleDeviceId))
					{
						isSuccess = true;
					}
				}


				if (isSuccess)
				{
					// Keeps at most one paired record per device type.
					if (!RALNEVEX.Dal.BLEPairedDeviceStore.HasItemWithBLEDeviceType(bleDeviceType))
					{
						var pairedDevice = new BLEPairedDevice
						{
							bleDeviceType = this.bleDeviceType,
							DeviceType = "Glucose Meter"
						};
						RALNEVEX.Dal.BLEPairedDeviceStore.SaveChanges(pairedDevice);
					}

					viewPage.ChangeStatus(StatusHandler.Strings.PairSuccess, false);
				}
				else
				{
					viewPage.ChangeStatus(StatusHandler.Strings.SomethingWrong, false);
				}

			}
			else
			{
				viewPage.ChangeStatus(StatusHandler.Strings.Searching, true);
			}
		}

		/// <summary>
		/// Returns false when the current session was cancelled after the wait began.
		/// </summary>
		private async Task<bool> SafeWait()
		{
			await semaphoreSafeWait.WaitAsync();
			return continueAfterSafeWait;
		}

		/// <summary>
		/// Taking semaphoreRejectTasksUntilComplete makes the check of semaphoreMain and its take
		/// one step. If a session holds semaphoreMain the new task is discarded, not queued.
		/// Otherwise the task races a completion source that disconnect cancels, so WhenAny returns
		/// on whichever comes first.
		/// </summary>
		private async Task SemaphoreRejectTasksUntilMainCompleteHandler(Func<Task> aTask)
		{
			await semaphoreRejectTasksUntilComplete.WaitAsync();

			if (semaphoreMain.CurrentCount > 0)
			{
				try
				{
					await semaphoreMain.WaitAsync();

					semaphoreRejectTasksUntilComplete.Release();

					// Reset for each session because a previous cancellation left it false.
					continueAfterSafeWait = true;


					using (semaphoreCancellationTokenSource = new CancellationTokenSource())
					{
						var completionSource = new TaskCompletionSource<object>();
						semaphoreCancellationTokenSource.Token.Register(() =>
						{
							completionSource.TrySetCanceled();
							continueAfterSafeWait = false;
						});

						await Task.WhenAny(aTask(), completionSource.Task);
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

		/// <summary>
		/// The serial number is read first so DecodeData can stamp it on readings. In assigning
		/// mode the session stops after the serial number.
		/// </summary>
		private async Task DoIt(BluetoothDevice bleDevice)
		{
			if (bleDevice.Gatt.IsConnected)
			{
				await AssociateSerialNumber(bleDevice);

				if (!isAssigning && !isPairing)
				{
					await GetGlucose(bleDevice);
				}
				else if (isPairing)
				{
					await ForcePairRequest(bleDevice);
				}
			}
		}

		private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
		{
			try
			{
				// Reads the standard Device Information service's serial number string; failures
				// are only reported, leaving the previous serial number in place.
				var service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
				var characteristic = await service.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));
				var result = await characteristic.ReadValueAsync();
				deviceSerialNumber = Encoding.UTF8.GetString(result, 0, result.Length);
				viewPage.ChangeStatus(StatusHandler.Strings.Connected.Value + ": " + deviceSerialNumber, false);
			}
			catch (Exception e)
			{
				RALNEVEX.VSAppCenter.TrackError(e, new Dictionary<string, string> { });
			}
		}

		/// <summary>
		/// Writes a fixed command to the Glucose service's record access characteristic; whether
		/// pairing worked is decided later on disconnect.
		/// </summary>
		private async Task ForcePairRequest(BluetoothDevice device)
		{
			var service = await device.Gatt.GetPrimaryServiceAsync(new Guid("00001808-0000-1000-8000-00805f9b34fb"));
			var characteristic = await service.GetCharacteristicAsync(new Guid("00002a52-0000-1000-8000-00805f9b34fb"));

			await characteristic.WriteValueWithResponseAsync(new byte[] { 0x04, 0x03, 0x01, 0x00, 0x00 });
		}



		private GattCharacteristic characteristic2A18;
		private GattCharacteristic characteristic2A52;
		private async Task GetGlucose(BluetoothDevice device)
		{
			try
			{
				// Detaches the handler from a previous session so repeated connections do not
				// deliver each notification twice; on the first call the field is null and the
				// exception is swallowed.
				characteristic2A52.CharacteristicValueChanged -= CharacteristicValueChanged;
				characteristic2A52 = null;
			}
			catch (Exception d)
			{

			}

			var service = await device.Gatt.GetPrimaryServiceAsync(new Guid("00001808-0000-1000-8000-00805f9b34fb"));
			characteristic2A52 = await service.GetCharacteristicAsync(new Guid("00002a52-0000-1000-8000-00805f9b34fb"));
			characteristic2A52.CharacteristicValueChanged += CharacteristicValueChanged;

			// Notifications on both characteristics are enabled before the request is written, so
			// no reply arrives before a handler is listening.
			await characteristic2A52.StartNotificationsAsync();

			try
			{
				characteristic2A18.CharacteristicValueChanged -= CharacteristicValueChanged;
				characteristic2A18 = null;
			}
			catch (Exception d)
			{

			}

			characteristic2A18 = await service.GetCharacteristicAsync(new Guid("00002a18-0000-1000-8000-00805f9b34fb"));
			characteristic2A18.CharacteristicValueChanged += CharacteristicValueChanged;

			await characteristic2A18.StartNotificationsAsync();

			await characteristic2A52.WriteValueWithResponseAsync(new byte[] { 0x01, 0x03, 0x01, 0x00, 0x00 });
		}

		public bool isAssigning { get; set; } = false;
		public override async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
		{
			isAssigning = true;
			StartListening();
		}

		public bool isPairing = false;

		public string deviceSerialNumber { get; internal set; }

		private DateTime DecodeDateTime(byte[] data)
		{
			// Year is two bytes, low byte first, followed by one byte each for month, day, hour,
			// minute and second.
			var year = BitConverter.ToInt32(new byte[] { data[3], data[4], 0x00, 0x00 });
			var month = data[5];
			var day = data[6];
			var h = data[7];
			var m = data[8];
			var s = data[9];

			return new DateTime(year, month, day, h, m, s);
		}

		public DeviceView.ViewData DecodeData(byte[] data)
		{
			var viewData = new DeviceView.ViewData();
			// Any other length yields an empty ViewData.
			if (data.Length == 17)
			{
				viewData.RawData = data;
				viewData.CaptureDateTime = DecodeDateTime(data).ToString(MainPageOriginal.DateTimeDisplayFormat);
				viewData.Glucose = new RelionPremierBlueGlucoseMeasurement(data).GlucoseValue;
				viewData.SerialNumber = this.deviceSerialNumber;
				viewData.PatientID = this.PatientID;
			}
			return viewData;
		}

		private async void CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
		{
			Console.WriteLine("Recieving ReliOnPremierBLU Reponse");

			// Only 17-byte notifications are measurement records; other notifications on the
			// shared handler are ignored.
			if (e.Value.Length == 17)
			{
				var viewData = DecodeData(e.Value);

				if (e != null)
				{
					deviceView.AddCapturedViewData(viewData, false);
				}
			}

			Console.WriteLine("Reponse ReliOnPremierBLU Parsed");
		}

		public override async Task StartPairing()
		{
			isPairing = true;
			StartListening();

		}

		public class RelionPremierBlueGlucoseMeasurement
		{
			public int GlucoseValue { get; set; }
			public RelionPremierBlueGlucoseMeasurement(byte[] data)
			{
				// Glucose starts at offset 10 after the flags byte, a two-byte sequence number and
				// a seven-byte time, or 12 when a two-byte time offset is present.
				int i = 10;
				List<GlucoseMeasurementFlag> enumSetFromBitmask = EnumSetFromBitmask(data[0]);
				if (enumSetFromBitmask.Contains(GlucoseMeasurementFlag.TimeOffsetPresent))
				{
					i = 12;
				}
				if (enumSetFromBitmask.Contains(GlucoseMeasurementFlag.ConcentrationTypeAndSampleLocationPresent))
				{
					double DoubleVal = DoubleFromSFloat(data, i);
					// The special 999 passes through unscaled; other values are multiplied by
					// 100000, so a decoded 0.0012 becomes 120.
					GlucoseValue = (int)Math.Round(DoubleVal == 999 ? DoubleVal : DoubleVal * 100000);
					Console.WriteLine(GlucoseValue);
					i += 3;
				}
			}

			/// <summary>
			/// Each member's ordinal is the flags bit it tests, so with flags 0x03 both
			/// TimeOffsetPresent and ConcentrationTypeAndSampleLocationPresent are set.
			/// </summary>
			public enum GlucoseMeasurementFlag
			{
				TimeOffsetPresent,
				ConcentrationTypeAndSampleLocationPresent,
				ConcentrationUnits,
				SensorStatusAnnunciationPresent,
				ContextInformationFollows
			}

			private List<GlucoseMeasurementFlag> EnumSetFromBitmask(int i)
			{
				List<GlucoseMeasurementFlag> flags = new List<GlucoseMeasurementFlag>();
				foreach (var t in Enum.GetValues(typeof(GlucoseMeasurementFlag)))
				{
					int value = (int)t;
					if (((1 << value) & i) != 0)
					{
						flags.Add((GlucoseMeasurementFlag)t);
					}
				}
				return flags;
			}

			/// <summary>
			/// Decodes a 16-bit SFLOAT: the top 4 bits are a signed exponent and the low 12 bits a
			/// signed mantissa. For bytes 0x78, 0xB0 the value is 0xB078, exponent 11 becomes -5,
			/// mantissa 120, giving 120 × 10^-5 = 0.0012.
			/// </summary>
			private double DoubleFromSFloat(byte[] data, int offset)
			{
				int unsignedVal = UIntFromByteArray(data, offset, 2);
				switch (unsignedVal)
				{
					// Reserved codes map to 999 or to 0 instead of being decoded.
					case 2046:
						return 999.0d;
					case 2047:
					case 2048:
					case 2050:
						return 0.0d;
					default:
						return Math.Pow(10.0d, intWithSignBit(unsignedVal >> 12, 8))
							* intWithSignBit(unsignedVal & 4095, 2048);
				}
			}

			/// <summary>
			/// Assembles length bytes starting at offset, least significant byte first.
			/// </summary>
			private int UIntFromByteArray(byte[] data, int offset, int length)
			{
				int end = length + offset;
				int result = 0;
				int shift = 0;
				while (offset < end)
				{
					result += unsignedValue(data[offset]) << shift;
					shift += 8;
					offset++;
				}
				return result;
			}

			private int unsignedValue(byte b)
			{
				return b & 255;
			}

			/// <summary>
			/// Two's-complement sign extension, where signBit is the sign-bit mask;
			/// `value &amp; signBit - 1` means value &amp; (signBit - 1). With mask 8, 13 becomes
			/// -(8 - 5) = -3.
			/// </summary>
			private int intWithSignBit(int value, int signBit)
			{
				if ((value & signBit) == 0)
				{
					return value;
				}
				return -(signBit - (value & signBit - 1));
			}
		}
	}
}
