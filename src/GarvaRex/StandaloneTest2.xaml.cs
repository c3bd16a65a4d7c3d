/*
 * Scans for Bluetooth LE advertisements, connects to devices whose names start with one of four
 * prefixes, and writes their readings to a scrolling log label. OnAppearing starts the scan
 * through Init, and Bluetooth_AdvertisementReceived picks a ConnectBLE_* method by name prefix.
 * When a device reports Connected, BleDevice_ConnectionChanged runs the matching DoIt_* routine.
 * That routine reads the serial number, sets the device clock (except for ts42b) and subscribes to
 * a measurement characteristic, whose notification handler decodes the bytes and logs the result.
 * The Connecting flag blocks new connections until a disconnect resets it. The 51-102 and
 * 51-1490-bt routines pass through a static semaphore gate that drops overlapping runs.
 */
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using System;
using System.Collections;
using System.Collections.Concurrent;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RALNEVEX.GarvaRex;


[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class StandaloneTest2 : ContentPage
	{
	/// <summary>
	/// Set by Init and cleared by OnDisappearing; its null state is what lets Init subscribe and
	/// scan again the next time the page appears.
	/// </summary>
	InTheHand.Bluetooth.BluetoothLEScan bluetoothScanner;
	/// <summary>
	/// Set true when any device reports the Connecting state and cleared only by
	/// PerformAdditionalDisconnectTasks, so it stays true while a device is connected; every
	/// ConnectBLE_* method checks it before connecting.
	/// </summary>
	bool Connecting = false;
	/// <summary>
	/// Gets a fresh source each time SemaphoreRejectTasksUntilMainCompleteHandler runs a task;
	/// after that using block ends, the field still refers to the disposed instance.
	/// </summary>
	CancellationTokenSource semaphoreCancellationTokenSource;
	/// <summary>
	/// Set true once a notification handler is attached in GetBP, GetWeight, GetTemperature or
	/// GetSpotSPo2, and reset to false on disconnect.
	/// </summary>
	bool didit = false;

	/// <summary>
	/// BLE callbacks can arrive off the UI thread, so the label edit is queued to the main thread;
	/// each call appends the text and then animates the scroll view to the label's end.
	/// </summary>
	public void AppendLabelOnMainThread(string text)
		{
		global::Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
			{
			aLabel.Text += text;
			await logScroll.ScrollToAsync(aLabel, ScrollToPosition.End, true);
			});
		}

	#region Bluthooth
	ConcurrentBag<BLEDevice> Devices = new ConcurrentBag<BLEDevice>();
	/// <summary>
	/// Holds ts42b date-time packets waiting for the temperature packet that completes them;
	/// temperatures are matched to them first in, first out.
	/// </summary>
	ConcurrentQueue<BraviFenTS42B> thermometerMeasurements = new ConcurrentQueue<BraviFenTS42B>();

	public StandaloneTest2()
		{
		InitializeComponent();
		}

	protected override void OnAppearing ()
		{
		base.OnAppearing ();
		// This is not awaited, so a failure in the scan request goes unobserved.
		Init();
		}

	protected override void OnDisappearing ()
		{
		base.OnDisappearing ();
		// The event is static, so a page left behind would keep connecting to devices.
		InTheHand.Bluetooth.Bluetooth.AdvertisementReceived -= Bluetooth_AdvertisementReceived;
		bluetoothScanner?.Stop ();
		bluetoothScanner = null;
		}

		/// <summary>
		/// The null check makes a second call a no-op while a scan is live, so the static event is
		/// not subscribed twice.
		/// </summary>
		public async Task Init ()
			{
				if (bluetoothScanner == null)
					{
					// The handler is attached before the scan is requested, so advertisements that
					// arrive as soon as scanning starts reach it.
					InTheHand.Bluetooth.Bluetooth.AdvertisementReceived += Bluetooth_AdvertisementReceived;
					bluetoothScanner = await InTheHand.Bluetooth.Bluetooth.RequestLEScanAsync();
					AppendLabelOnMainThread(Environment.NewLine+"listenting");
					}
			}

	/// <summary>
	/// Clearing Connecting reopens the ConnectBLE_* methods to the next advertised device; the
	/// method is marked async but runs synchronously.
	/// </summary>
	private async Task PerformAdditionalDisconnectTasks (string bleDeviceId)
		{
		didit = false;
		Connecting = false;
		AppendLabelOnMainThread(Environment.NewLine+"Performed Additional Disconnect Tasks");
		}

	#endregion


	/// <summary>
	/// Static, so shared by every instance of the page; set true when a gated task starts, set
	/// false when its token is cancelled, and returned by SafeWait.
	/// </summary>
	private static bool continueAfterSafeWait = true;
	/// <summary>
	/// Starts at count 0 with a maximum of 1, so SafeWait waits until something releases it.
	/// </summary>
	private static SemaphoreSlim semaphoreSafeWait = new SemaphoreSlim (0, 1);

	/// <summary>
	/// A count of 1 means no gated task is running; a task holds it for its whole run.
	/// </summary>
	private static SemaphoreSlim semaphoreMain = new SemaphoreSlim (1, 1);
	/// <summary>
	/// Serializes the check of semaphoreMain and the entry into it, so two callers cannot both see
	/// a free count and both enter.
	/// </summary>
	private static SemaphoreSlim semaphoreRejectTasksUntilComplete = new SemaphoreSlim (1, 1);

	/// <summary>
	/// The returned value is read after the wait ends, so it is false if the running task's token
	/// was cancelled in the meantime.
	/// </summary>
	private async Task<bool> SafeWait ()
		{

		await semaphoreSafeWait.WaitAsync();

		return continueAfterSafeWait;
		}

	/// <summary>
	/// Runs aTask only if no other gated task is in progress; a caller arriving while one runs is
	/// logged and returns at once without running it, rather than queuing. For example, if a
	/// 51-1490-bt connects while the 51-102 routine is still running, the 51-1490-bt routine is
	/// dropped.
	/// </summary>
	private async Task SemaphoreRejectTasksUntilMainCompleteHandler (Func<Task> aTask)
		{
		AppendLabelOnMainThread(Environment.NewLine + "Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString () + " is requesting");
		await semaphoreRejectTasksUntilComplete.WaitAsync ();

		// The count is read while holding the gate, so no other caller of this method can take
		// semaphoreMain between this check and the WaitAsync below.
		if (semaphoreMain.CurrentCount != 0)
			{
			//no other tasks are running
			try
				{
				AppendLabelOnMainThread(Environment.NewLine + "Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString () + " is trying to enter");
				//wait, but effectively block other processes that aren't able to use the safe wait immedietely
				await semaphoreMain.WaitAsync ();
				// The gate is released only after semaphoreMain is held, so the next caller sees a
				// count of 0 and is rejected.
				semaphoreRejectTasksUntilComplete.Release ();

				// Reset so that a cancellation from the previous run does not carry over to this
				// one.
				continueAfterSafeWait = true;

				AppendLabelOnMainThread(Environment.NewLine + "Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString () + " has entered");

				using (semaphoreCancellationTokenSource = new CancellationTokenSource ())
					{
					// Task.WhenAny does not rethrow, so a fault in aTask ends the wait just like
					// normal completion, and the finally still releases semaphoreMain.
					var completionSource = new TaskCompletionSource<object> ();
					// Cancelling the token completes completionSource as cancelled, which ends the
					// WhenAny wait early even though aTask may keep running.
					semaphoreCancellationTokenSource.Token.Register (() =>
					{
						completionSource.TrySetCanceled ();
						continueAfterSafeWait = false;//cancel the wait task as well
					});
					//operate on task
					await Task.WhenAny (aTask (), completionSource.Task);
					}

				AppendLabelOnMainThread(Environment.NewLine + "Thread ID: " + Thread.CurrentThread.ManagedThreadId.ToString () + " has completed");

				}
			finally
				{//release
				semaphoreMain.Release ();
				AppendLabelOnMainThread(Environment.NewLine + "semaphore main released");
				}

			}
		else
			{
			AppendLabelOnMainThread(Environment.NewLine + "ID: " + Thread.CurrentThread.ManagedThreadId.ToString () + " being rejected for processing");
			// The gate is released on the rejected path too; otherwise every later caller would
			// block at its WaitAsync.
			semaphoreRejectTasksUntilComplete.Release ();
			}



		}



	/// <summary>
	/// Ignores advertisements with no device or an empty name.
	/// </summary>
	private void Bluetooth_AdvertisementReceived (object sender, InTheHand.Bluetooth.BluetoothAdvertisingEvent e)
		{
		if (e.Device != null)
			{
			if (string.IsNullOrEmpty (e.Device.Name) == false)
				{
				var n = e.Device.Name.ToLower ();

				// Names are matched by lower-cased prefix. An advertisement from a matching device
				// connects it unless a device is already connecting or connected.
				if (n.StartsWith ("md300"))
					{
					AppendLabelOnMainThread(Environment.NewLine + "found md300");
					AppendLabelOnMainThread(Environment.NewLine + "connecting md300");
					// The ConnectBLE_* calls are not awaited, so this handler returns before the
					// connection completes; the rest of the flow continues in
					// BleDevice_ConnectionChanged.
					ConnectBLE_md300 (e.Device);

					}
				else if (n.StartsWith ("ts42b"))
					{
					AppendLabelOnMainThread(Environment.NewLine + "found ts42b");
					AppendLabelOnMainThread(Environment.NewLine + "connecting ts42b");
					ConnectBLE_ts42b (e.Device);


					}
				else if (n.StartsWith ("51-102"))
					{
					AppendLabelOnMainThread(Environment.NewLine + "found 51-102");
					AppendLabelOnMainThread(Environment.NewLine + "connecting 51-102");
					ConnectBLE_51102 (e.Device);


					}
				else if (n.StartsWith("51-1490-bt"))
					{
					AppendLabelOnMainThread(Environment.NewLine + "found 51-1490-bt");
					AppendLabelOnMainThread(Environment.NewLine + "connecting 51-1490-bt");
					ConnectBLE_511490bt(e.Device);
					}


				}
			}


		}

	/// <summary>
	/// Dispatches on the new state string. On Connected it picks a DoIt_* routine by the same name
	/// prefixes used for advertisements; only the 51-102 and 51-1490-bt routines go through the
	/// semaphore gate, while the md300 and ts42b routines run ungated and unawaited.
	/// </summary>
	private void BleDevice_ConnectionChanged (object sender, EventArgs e)
		{
		InTheHand.Bluetooth.BluetoothDevice bleDevice = null;
		InTheHand.Bluetooth.BluetoothDevice.ConnectionChangedEventArgs en = e as InTheHand.Bluetooth.BluetoothDevice.ConnectionChangedEventArgs;

		// Stays "Unknown" when the sender is not a BluetoothDevice or its name can't be read; that
		// matches no prefix, so Connected does nothing for it.
		string name = "Unknown";

		try
			{
			bleDevice = sender as InTheHand.Bluetooth.BluetoothDevice;
			name = bleDevice.Name.ToLower ();
			}
		catch (Exception ex)
			{


			}

		AppendLabelOnMainThread(Environment.NewLine + "Connection changed for " + name + " to " + en.NewState);


		switch (en.NewState)
			{
			case "Connected":

				if (name.StartsWith ("md300"))
					{
					DoIt_md300 (bleDevice);
					}
				else if (name.StartsWith ("ts42b"))
					{
					DoIt_ts42b (bleDevice);

					}
				else if (name.StartsWith ("51-102"))
					{
					SemaphoreRejectTasksUntilMainCompleteHandler (() =>
					{
						return DoIt_51102 (bleDevice);
					});

				}
				else if (name.StartsWith("51-1490-bt"))
					{
					SemaphoreRejectTasksUntilMainCompleteHandler (() =>
					{
						return DoIt_511490bt(bleDevice);
					});

					}
				break;

			case "Disconnected":

				// The empty try leaves the finally to call PerformAdditionalDisconnectTasks on
				// every Disconnected state.
				try
					{

					}
				finally
					{
					PerformAdditionalDisconnectTasks (en.BLEDeviceId);
					}

				break;
			case "Disconnecting":
				break;
			case "Connecting":
				// The only place the flag becomes true; ConnectBLE_* calls made after this are
				// skipped.
				Connecting = true;
				break;
			default:
				break;
			}
		}

	/// <summary>
	/// Connects only when the device isn't connected and no connection is in progress;
	/// ConnectionChanged is subscribed before ConnectAsync, so the Connected change reaches the
	/// handler.
	/// </summary>
	public async Task ConnectBLE_511490bt (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{
		if (!bleDevice.Gatt.IsConnected && !Connecting)
			{
			bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;

			await bleDevice.Gatt.ConnectAsync ();
			}
		}

	/// <summary>
	/// The serial number is read first so decoded readings carry it, then the clock is set, then
	/// notifications start; nothing runs if the link dropped before this handler ran.
	/// </summary>
	private async Task DoIt_511490bt (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{
		if (bleDevice.Gatt.IsConnected)
			{
			await AssociateSerialNumber_511490bt (bleDevice);
			await SetDateTime (bleDevice);
			await GetBP (bleDevice);
			}
		}
	/// <summary>
	/// There is one property per device kind, so a second device of the same kind replaces the
	/// first one's serial number.
	/// </summary>
	public string deviceSerialNumber_511490bt { get; internal set; }

	/// <summary>
	/// Reads the Serial Number String characteristic (0x2A25) of the Device Information service
	/// (0x180A) as UTF-8; any failure is logged and leaves the previous value in place, so the
	/// caller continues.
	/// </summary>
	private async Task AssociateSerialNumber_511490bt (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{

		try
			{
			var s = await bleDevice.Gatt.GetPrimaryServiceAsync (new Guid ("0000180A-0000-1000-8000-00805F9B34FB"));
			var c = await s.GetCharacteristicAsync (new Guid ("00002A25-0000-1000-8000-00805F9B34FB"));
			var value = await c.ReadValueAsync ();
			deviceSerialNumber_511490bt = Encoding.UTF8.GetString (value, 0, value.Length);
			AppendLabelOnMainThread(Environment.NewLine + "device serial number: " + deviceSerialNumber_511490bt);
			}
		catch (Exception ex)
			{
			AppendLabelOnMainThread(Environment.NewLine + "device serial number: error " + ex.Message);

			}
		}

	/// <summary>
	/// Looks up the Blood Pressure Measurement characteristic and enables notifications, which then
	/// arrive at CharacteristicValueChanged_511490bt; a failed lookup throws back to DoIt_511490bt.
	/// </summary>
	private async Task GetBP (InTheHand.Bluetooth.BluetoothDevice device)
		{
		var BloodPressureService = new Guid ("00001810-0000-1000-8000-00805f9b34fb");
		var BloodPressureMeasurementCharacteristic = new Guid ("00002a35-0000-1000-8000-00805f9b34fb");//notifications    R

		var charact = await (await device.Gatt.GetPrimaryServiceAsync (BloodPressureService)).GetCharacteristicAsync (BloodPressureMeasurementCharacteristic);

		// Removing before adding keeps CharacteristicValueChanged_511490bt from being attached
		// twice and logging each reading twice, whichever device set didit first.
		charact.CharacteristicValueChanged -= CharacteristicValueChanged_511490bt;
		charact.CharacteristicValueChanged += CharacteristicValueChanged_511490bt;
		didit = true;

		await charact.StartNotificationsAsync ();

		}

	/// <summary>
	/// Packets shorter than 17 bytes are rejected before DecodeBP, which reads index 16.
	/// Out-of-range date fields make the DateTime constructor throw ArgumentOutOfRangeException, a
	/// subclass of ArgumentException, so the catch below logs them.
	/// </summary>
	private async void CharacteristicValueChanged_511490bt (object sender, InTheHand.Bluetooth.GattCharacteristicValueChangedEventArgs e)
		{

		if (e.Value == null || e.Value.Length < 17)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: unexpected length " + (e.Value?.Length ?? 0).ToString ());
			return;
			}

		try
			{
			var BP = DecodeBP (e.Value);

			AppendLabelOnMainThread(Environment.NewLine +"Recieved Reponse: " + BP.Systolic.ToString () + "/" + BP.Diastolic.ToString () + " " + BP.PulseRate.ToString () + " " + BP.CapturedDateTime.ToString ());
			}
		catch (ArgumentException ex)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: Error: " + ex.Message);
			}


		}
	/// <summary>
	/// Byte layout as read here: index 0 unused, 1-2 systolic, 3-4 diastolic, 5-6 skipped, 7-13
	/// timestamp, 14-15 pulse rate, 16 user id. Each field is padded with zero bytes to four so
	/// BitConverter.ToInt32 reads it low byte first on little-endian platforms; for example,
	/// 0x78,0x00 gives 120.
	/// </summary>
	BP DecodeBP (byte [] data)
		{
		var systolic = new byte [] { data [1], data [2], 0, 0 };
		var diastolic = new byte [] { data [3], data [4], 0, 0 };
		var timestamp = new byte [] { data [7], data [8], data [9], data [10], data [11], data [12], data [13] };
		var pulserate = new byte [] { data [14], data [15], 0, 0 };
		var userid = new byte [] { data [16], 0, 0, 0 };

		var syst = BitConverter.ToInt32 (systolic);
		var dast = BitConverter.ToInt32 (diastolic);
		var cpdt = DecodeDateTime (timestamp);
		var pr = BitConverter.ToInt32 (pulserate);
		var u = BitConverter.ToInt32 (userid);


		// SerialNumber comes from the property at decode time, so it is whatever serial number was
		// read last for this device kind.
		return new BP ()
			{
			CapturedDateTime = cpdt,
			Systolic = syst,
			Diastolic = dast,
			PulseRate = pr,
			UserId = u,
			SerialNumber = deviceSerialNumber_511490bt
			};
		}

	/// <summary>
	/// Holds one decoded blood-pressure reading; DecodeBP fills every property except PatientID.
	/// </summary>
	public class BP 
		{
		/// <summary>
		/// In device readings the current time when the measurement was recorded into the meters memory
		/// </summary>
		public DateTime CapturedDateTime { get; set; }
		/// <summary>
		/// BMRZ0700 systolic in mmHg
		/// </summary>
		public int Systolic { get; set; }
		/// <summary>
		/// BMRZ0700 diastolic in mmHg
		/// </summary>
		public int Diastolic { get; set; }
		/// <summary>
		/// BMRZ0700 pulse rate 30-200
		/// </summary>
		public int PulseRate { get; set; }

		public int UserId { get; set; }

		public string? SerialNumber { get; set; }
		public int PatientID { get; set; }
		}
	/// <summary>
	/// Uses the same guard and subscribe-then-connect order as ConnectBLE_511490bt.
	/// </summary>
	public async Task ConnectBLE_51102 (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{
		if (!bleDevice.Gatt.IsConnected && !Connecting)
			{
			bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;

			await bleDevice.Gatt.ConnectAsync ();
			}
		}

	/// <summary>
	/// Follows the same serial, clock, then notification order as DoIt_511490bt, ending with the
	/// weight subscription.
	/// </summary>
	private async Task DoIt_51102 (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{
		if (bleDevice.Gatt.IsConnected)
			{
			await AssociateSerialNumber_51102 (bleDevice);
			await SetDateTime (bleDevice);
			await GetWeight (bleDevice);
			}
		}
	public string deviceSerialNumber_51102 { get; internal set; }

	/// <summary>
	/// Works like AssociateSerialNumber_511490bt but stores the result in deviceSerialNumber_51102.
	/// </summary>
	private async Task AssociateSerialNumber_51102 (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{

		try
			{
			var s = await bleDevice.Gatt.GetPrimaryServiceAsync (new Guid ("0000180A-0000-1000-8000-00805F9B34FB"));
			var c = await s.GetCharacteristicAsync (new Guid ("00002A25-0000-1000-8000-00805F9B34FB"));
			var value = await c.ReadValueAsync ();
			deviceSerialNumber_51102 = Encoding.UTF8.GetString (value, 0, value.Length);
			AppendLabelOnMainThread(Environment.NewLine + "device serial number: " + deviceSerialNumber_51102);
			}
		catch (Exception ex)
			{
			AppendLabelOnMainThread(Environment.NewLine + "device serial number: error " + ex.Message);

			}
		}
	/// <summary>
	/// Looks up the Weight Measurement characteristic (0x2A9D) of the Weight Scale service
	/// (0x181D); the handler is removed before it is added, so repeated calls attach it once.
	/// </summary>
	private async Task GetWeight (InTheHand.Bluetooth.BluetoothDevice device)
		{
		AppendLabelOnMainThread(Environment.NewLine + "GetWeight");

		var service = new Guid ("0000181D-0000-1000-8000-00805f9b34fb");
		var WeightCharacteristic = new Guid ("00002A9D-0000-1000-8000-00805f9b34fb");//notifications  R

		var charact = await (await device.Gatt.GetPrimaryServiceAsync (service)).GetCharacteristicAsync (WeightCharacteristic);

		AppendLabelOnMainThread(Environment.NewLine + "setting CharacteristicValueChanged");
		charact.CharacteristicValueChanged -= CharacteristicValueChanged_51102;
		charact.CharacteristicValueChanged += CharacteristicValueChanged_51102;
		didit = true;

		await charact.StartNotificationsAsync ();
		AppendLabelOnMainThread(Environment.NewLine + "StartedNotificationsAsync");


		}

	/// <summary>
	/// The 10-byte minimum matches DecodeWeight, which reads up to index 9.
	/// </summary>
	private async void CharacteristicValueChanged_51102 (object sender, InTheHand.Bluetooth.GattCharacteristicValueChangedEventArgs e)
		{

		if (e.Value == null || e.Value.Length < 10)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: unexpected length " + (e.Value?.Length ?? 0).ToString ());
			return;
			}

		try
			{
			var b = DecodeWeight (e.Value);

			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: " + 
				b.Weight.ToString() + " " + 
				b.CapturedDateTime.ToString ()
				);
			}
		catch (ArgumentException ex)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: Error: " + ex.Message);
			}


		}
	/// <summary>
	/// Byte 0 holds flags, and its least significant bit (BitArray index 0) sets isLBS. Bytes 1-2
	/// are weight in hundredths and bytes 3-9 the timestamp; for example, 0x2C,0x01 gives 300,
	/// which becomes 3.0. The value is not converted between units; isLBS only tags it.
	/// </summary>
	WeightMeasurment DecodeWeight (byte [] data)
		{
		var flagbytes = new byte [] { data [0] } ;
		var weightbytes = new byte [] { data [1], data [2], 0, 0 };
		var timestamp = new byte [] { data [3], data [4], data [5], data [6], data [7], data [8], data [9] };

		BitArray ba = new BitArray (flagbytes);

		var w = BitConverter.ToInt32 (weightbytes) * .01;
		var cpdt = DecodeDateTime (timestamp);


		return new WeightMeasurment ()
			{
			CapturedDateTime = cpdt,
			Weight = w,
			isLBS = ba [0],
			SerialNumber = deviceSerialNumber_51102
			};
		}
	/// <summary>
	/// Holds one decoded weight; isLBS tells which unit Weight is in, and PatientID is not set by
	/// DecodeWeight.
	/// </summary>
	public class WeightMeasurment
		{
		/// <summary>
		/// In device readings the current time when the measurement was recorded into the meters memory
		/// </summary>
		public DateTime CapturedDateTime { get; set; }
		public double Weight { get; set; }
		public bool isLBS { get; set; }

		public string? SerialNumber { get; set; }
		public int PatientID { get; set; }
		}

	#region ts42b

	/// <summary>
	/// Serial number of the last ts42b read; it is copied into each queued entry and again when a
	/// temperature completes it.
	/// </summary>
	public string deviceSerialNumber_ts42b { get; internal set; }
	/// <summary>
	/// Uses the same guard and subscribe-then-connect order as the other ConnectBLE_* methods, with
	/// an extra log line.
	/// </summary>
	public async Task ConnectBLE_ts42b (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{
		if (!bleDevice.Gatt.IsConnected && !Connecting)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Connecting...");
			bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;

			await bleDevice.Gatt.ConnectAsync ();
			}
		}

	/// <summary>
	/// Unlike the other three DoIt_* routines, this one does not write the device clock.
	/// </summary>
	private async Task DoIt_ts42b (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{
		if (bleDevice.Gatt.IsConnected)
			{
			await AssociateSerialNumber_ts42b (bleDevice);
			await GetTemperature (bleDevice);
			}
		}
	private async Task AssociateSerialNumber_ts42b (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{

		try
			{
			var s = await bleDevice.Gatt.GetPrimaryServiceAsync (new Guid ("0000180A-0000-1000-8000-00805F9B34FB"));
			var c = await s.GetCharacteristicAsync (new Guid ("00002A25-0000-1000-8000-00805F9B34FB"));
			var value = await c.ReadValueAsync ();
			deviceSerialNumber_ts42b = Encoding.UTF8.GetString (value, 0, value.Length);

			AppendLabelOnMainThread(Environment.NewLine + "device serial number: " + deviceSerialNumber_ts42b);
			}
		catch (Exception ex)
			{
			AppendLabelOnMainThread(Environment.NewLine + "device serial number: error " + ex.Message);

			}
		}
	/// <summary>
	/// Unlike GetWeight and GetBP, this adds the handler without removing it first; a failed lookup
	/// throws back to DoIt_ts42b.
	/// </summary>
	private async Task GetTemperature (InTheHand.Bluetooth.BluetoothDevice device)
		{
		AppendLabelOnMainThread(Environment.NewLine + "GetTemperature");

		var service = new Guid ("0000FFB0-0000-1000-8000-00805f9b34fb");
		var CustomSubscriptionCharacteristic = new Guid ("0000FFB2-0000-1000-8000-00805f9b34fb");//notifications  R

		var charact = await (await device.Gatt.GetPrimaryServiceAsync (service)).GetCharacteristicAsync (CustomSubscriptionCharacteristic);

		AppendLabelOnMainThread(Environment.NewLine + "setting CharacteristicValueChanged");
		charact.CharacteristicValueChanged += CharacteristicValueChanged_ts42b;
		didit = true;

		await charact.StartNotificationsAsync ();
		AppendLabelOnMainThread(Environment.NewLine + "StartedNotificationsAsync");


		}

	/// <summary>
	/// The device sends two packet kinds, told apart by length. A 20-byte date-time packet adds an
	/// entry to thermometerMeasurements, and a 5-byte temperature packet completes the oldest
	/// entry. Other lengths reach only the final log line.
	/// </summary>
	private async void CharacteristicValueChanged_ts42b (object sender, InTheHand.Bluetooth.GattCharacteristicValueChangedEventArgs e)
		{
		switch (e.Value.Length)
			{
			case 5:

				AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: Temperature");

				// Bytes 2-3 are read high byte first by formatting them as hex and parsing base
				// 16, then divided by 10; for example, 0x01,0x6D gives "016D", which is 365 and
				// then 36.5.
				double tempreading = Convert.ToInt32 (BitConverter.ToString (new byte [] { e.Value [2], e.Value [3] }).Replace ("-", ""), 16) / 10.0;


				// A zero reading also takes the else branch.
				if (tempreading > 0)
					{
					BraviFenTS42B dequeued;
					bool parsed = thermometerMeasurements.TryDequeue (out dequeued);

					if (!parsed)
						{
						AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: no datetime to complete temperature reading");
						}
					else
						{
						// The completed reading is only logged here; it is not placed back in the
						// queue or stored elsewhere.
						dequeued.Value = tempreading;
						dequeued.SerialNumber = deviceSerialNumber_ts42b;
						AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: " + dequeued.Value.ToString () + " " + dequeued.CaptureDateTime);
						}
					}
				else
					{
					AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: Temperature was <0");
					}

				AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: Temperature done");

				break;

			case 20:
				AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: DateTime");

				// Date fields come from fixed offsets, the year is stored as an offset from 2000,
				// and no seconds are read; bytes 17 and 18 are compared with 1 and 2 for the two
				// flags.
				var year = e.Value [3] + 2000;
				var month = e.Value [7];
				var day = e.Value [8];
				var hour = e.Value [12];
				var minute = e.Value [13];
				var isFahrenheit = e.Value [17] == 1;
				var isSourceHead = e.Value [18] == 2;

				// This default instance is replaced inside the try; if the constructor throws,
				// nothing is enqueued, and the next temperature packet either finds no entry or
				// completes an older one.
				BraviFenTS42B ts42b = new BraviFenTS42B ();

				

				try
					{
					ts42b = new BraviFenTS42B (year, month, day, hour, minute, isFahrenheit, isSourceHead);
					ts42b.SerialNumber = deviceSerialNumber_ts42b;
					thermometerMeasurements.Enqueue (ts42b);
					AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: DateTime enqued: " + ts42b.CaptureDateTime);
					}
				catch (Exception ex)
					{
					AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: Error: " + ex.Message);

					}
				AppendLabelOnMainThread(Environment.NewLine + "CharacteristicValueChanged: DateTime Done");

				break;

			default:
				break;
			}
		AppendLabelOnMainThread(Environment.NewLine + "Reponse BraviFenTS42B Parsed");

		}


	/// <summary>
	/// Formats each byte as a decimal on its own line in the form "e.Value[i] = value".
	/// </summary>
	private static string ByteArrayToString (byte [] byteArray)
		{
		StringBuilder sb = new StringBuilder ();
		for (int i = 0; i < byteArray.Length; i++)
			{
			sb.AppendLine ($"e.Value[{i}] = {byteArray [i]}");
			}
		return sb.ToString ();
		}



	#endregion


	/// <summary>
	/// Uses the same guard and subscribe-then-connect order as ConnectBLE_ts42b.
	/// </summary>
	public async Task ConnectBLE_md300 (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{
		if (!bleDevice.Gatt.IsConnected && !Connecting)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Connecting...");
			bleDevice.ConnectionChanged += BleDevice_ConnectionChanged;

			await bleDevice.Gatt.ConnectAsync ();
			}
		}

	/// <summary>
	/// Follows the same serial, clock, then notification order as DoIt_511490bt, ending with the
	/// SpO2 subscription.
	/// </summary>
	private async Task DoIt_md300 (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{

		if (bleDevice.Gatt.IsConnected)
			{
			await AssociateSerialNumber_md300 (bleDevice);
			await SetDateTime (bleDevice);
			await GetSpotSPo2 (bleDevice);
			}
		}
	public string deviceSerialNumber_md300 { get; internal set; }
	/// <summary>
	/// Works like AssociateSerialNumber_511490bt but stores the result in deviceSerialNumber_md300.
	/// </summary>
	private async Task AssociateSerialNumber_md300 (InTheHand.Bluetooth.BluetoothDevice bleDevice)
		{

		try
			{
			var s = await bleDevice.Gatt.GetPrimaryServiceAsync (new Guid ("0000180A-0000-1000-8000-00805F9B34FB"));
			var c = await s.GetCharacteristicAsync (new Guid ("00002A25-0000-1000-8000-00805F9B34FB"));
			var value = await c.ReadValueAsync ();
			deviceSerialNumber_md300 = Encoding.UTF8.GetString (value, 0, value.Length);
			AppendLabelOnMainThread (Environment.NewLine + "device serial number: " + deviceSerialNumber_md300);
			}
		catch (Exception ex)
			{
			AppendLabelOnMainThread (Environment.NewLine + "device serial number: error " + ex.Message);

			}
		}
	/// <summary>
	/// Builds a 10-byte buffer: bytes 0-1 are the year, low byte first on little-endian platforms,
	/// and bytes 2-6 are month, day, hour, minute and second, each of which fits in one byte; bytes
	/// 7-9 stay zero.
	/// </summary>
	private byte [] EncodeDateTime (DateTime dt)
		{
		byte [] b = new byte [10];
		var year = new byte [4];
		year = BitConverter.GetBytes (dt.Year);
		b [0] = year [0];
		b [1] = year [1];
		b [2] = (byte)dt.Month;
		b [3] = (byte)dt.Day;
		b [4] = (byte)dt.Hour;
		b [5] = (byte)dt.Minute;
		b [6] = (byte)dt.Second;
		b [7] = 0;

		return b;
		}
	/// <summary>
	/// Writes local DateTime.Now, with response, to the Current Time characteristic (0x2A2B) of the
	/// Current Time service (0x1805). An exception here stops the calling DoIt_* sequence before
	/// measurement notifications are set up.
	/// </summary>
	private async Task SetDateTime (InTheHand.Bluetooth.BluetoothDevice device)
		{
		var service = new Guid ("00001805-0000-1000-8000-00805f9b34fb");
		var TimeCharacteristic = new Guid ("00002a2b-0000-1000-8000-00805f9b34fb");
		await ( await (await device.Gatt.GetPrimaryServiceAsync (service)).GetCharacteristicAsync(TimeCharacteristic)).WriteValueWithResponseAsync(EncodeDateTime(DateTime.Now));
		AppendLabelOnMainThread(Environment.NewLine + "set datetime");
		}



	/// <summary>
	/// Notifications on the SpO2 characteristic are started before the two-byte command is written
	/// to 0x2A52, so packets the device sends in reply reach CharacteristicValueChanged_md300.
	/// </summary>
	private async Task GetSpotSPo2(InTheHand.Bluetooth.BluetoothDevice device)
		{
		AppendLabelOnMainThread(Environment.NewLine + "GetSpotSPo2");

		var service = new Guid("00001822-0000-1000-8000-00805f9b34fb");
		var SPo2Characteristic = new Guid("00002A5E-0000-1000-8000-00805f9b34fb");//notifications  R


		var serv = await device.Gatt.GetPrimaryServiceAsync(service);
		var charact = await serv.GetCharacteristicAsync (SPo2Characteristic);
		AppendLabelOnMainThread(Environment.NewLine + "setting CharacteristicValueChanged");
		charact.CharacteristicValueChanged += CharacteristicValueChanged_md300;
		didit = true;

		await charact.StartNotificationsAsync ();
		AppendLabelOnMainThread(Environment.NewLine + "StartedNotificationsAsync");

		var CustomStatusCharacteristic = new Guid ("00002A52-0000-1000-8000-00805f9b34fb");//    R
		var charactStatus = await serv.GetCharacteristicAsync (CustomStatusCharacteristic);

		var value = new byte[] { 0x01, 0x01 };

		await charactStatus.WriteValueWithResponseAsync(value);

		AppendLabelOnMainThread(Environment.NewLine + "sent command to get sp02");




		}
	/// <summary>
	/// The 12-byte minimum matches DecodeSPo2, which reads up to index 11.
	/// </summary>
	private async void CharacteristicValueChanged_md300 (object sender, InTheHand.Bluetooth.GattCharacteristicValueChangedEventArgs e)
		{

		if (e.Value == null || e.Value.Length < 12)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: unexpected length " + (e.Value?.Length ?? 0).ToString ());
			return;
			}

		try
			{
			var b = DecodeSPo2 (e.Value);

			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: " + b.SPo2.ToString () + " " + b.Pulse.ToString () + " " + b.CapturedDateTime.ToString ());
			}
		catch (ArgumentException ex)
			{
			AppendLabelOnMainThread(Environment.NewLine + "Recieved Reponse: Error: " + ex.Message);
			}


		}
	/// <summary>
	/// Reads bytes 1-2 as SpO2, 3-4 as pulse and 5-11 as the timestamp, each low byte first; byte 0
	/// is not read, and the integer SpO2 is stored in a double property.
	/// </summary>
	SpotSPo2 DecodeSPo2 (byte [] data)
		{
		AppendLabelOnMainThread(Environment.NewLine + "Decoding sp02 data");

		var spo2 = new byte [] { data [1], data [2], 0, 0 };
		var pulse = new byte [] { data [3], data [4], 0, 0 };
		var timestamp = new byte [] { data [5], data [6], data [7], data [8], data [9], data [10], data [11] };

		var spo2Value = BitConverter.ToInt32 (spo2);
		var pulseValue = BitConverter.ToInt32 (pulse);
		var cpdt = DecodeDateTime (timestamp);


		SpotSPo2 returner = new SpotSPo2 ();
		returner.CapturedDateTime = cpdt;
		returner.SPo2 = spo2Value;
		returner.Pulse = pulseValue;
		returner.SerialNumber = deviceSerialNumber_md300;



		AppendLabelOnMainThread(Environment.NewLine + "Done Decoding sp02 data");

		return returner;
		}
	/// <summary>
	/// Holds one decoded spot SpO2 reading; DecodeSPo2 sets every property except PatientID.
	/// </summary>
	public class SpotSPo2
		{
		/// <summary>
		/// In device readings the current time when the measurement was recorded into the meters memory
		/// </summary>
		public DateTime CapturedDateTime { get; set; }
		public double SPo2 { get; set; }
		public int Pulse { get; set; }

		public string? SerialNumber { get; set; }
		public int PatientID { get; set; }
		}
	/// <summary>
	/// Expects 7 bytes: the year in bytes 0-1, low byte first, then month, day, hour, minute and
	/// second. A zero month or day, or any other out-of-range field, makes the DateTime constructor
	/// throw ArgumentOutOfRangeException, which the callers' ArgumentException handlers catch; the
	/// result has Kind Unspecified.
	/// </summary>
	private DateTime DecodeDateTime (byte [] data)
		{
		var year = new byte [] { data [0], data [1], 0, 0 };

		var month = data [2];
		var day = data [3];
		var hour = data [4];
		var minute = data [5];
		var second = data [6];

		var yr = BitConverter.ToInt32 (year);

		var result = new DateTime (yr, month, day, hour, minute, second);

		return result;
		}
	}
