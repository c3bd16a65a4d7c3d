using InTheHand.Bluetooth;
using System.Collections;

namespace RALNEVEX
{
    /// <summary>
    /// Drives a glucose meter: connects, reads its serial, and sends commands one at a time through
    /// a queue paced by ACK and data flags.
    /// </summary>
    public class OneTouchBLE
	{
		public InTheHand.Bluetooth.GattCharacteristic commandWriter;
		private GattCharacteristic notifyWriter;
        /// <summary>
        /// Set by RunActions from each dequeued item. While either flag is true no further item
        /// starts, so the queue advances only once both are cleared.
        /// </summary>
        public bool waitingForData = false;
        public bool waitingForACK = false;

        /// <summary>
        /// Ends RunActions at its next 500 ms poll.
        /// </summary>
        public bool stopActions = false;

        public string deviceSerialNumber { get; internal set; }
		public MainPageOriginal mainPage { get; set; }

        List<string> supportedPrefixes = new List<string>() { "onetouch" };

		/// <summary>
		/// One queued meter command; the flags say what must arrive before the next item may start.
		/// </summary>
		public class QueueActionItem {
			public Action action { get; set; }
			public string description { get; set; }
            public bool waitForACK { get; set; }
            public bool waitForData { get; set; }
        }

		public Queue<QueueActionItem> actionQueue = new Queue<QueueActionItem>();

		public OneTouchBLE(MainPageOriginal mainPage)
		{
			this.mainPage = mainPage;
		}

        public async Task StartOneTouch()
        {
            bool isAvailable = false;

            while (!isAvailable)
            {
                mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[1]);
                isAvailable = await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();

				await Task.Delay(500);
			}

            mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[0]);

            var paired = await InTheHand.Bluetooth.Bluetooth.GetPairedDevicesAsync();

            // First paired device whose name starts with "onetouch", ignoring case.
            BluetoothDevice bleDevice = paired.Where(x => supportedPrefixes.Any(y => x.Name?.ToLower().StartsWith(y) == true)).FirstOrDefault();
                
            if (bleDevice  != null)
            {
                mainPage.oneTouchPairVisible = false;

                await ConnectBLE(bleDevice);
            }
            else
            {
                mainPage.oneTouchPairVisible = true;
                mainPage.ChangeOneTouchStatus("Device not paired. Tap pair button above to pair.");
            }
		}

        private async Task AssociateSerialNumber(BluetoothDevice bleDevice)
        {
            try
            {
                var service = await bleDevice.Gatt.GetPrimaryServiceAsync(new Guid("0000180A-0000-1000-8000-00805F9B34FB"));
                var serialCharacteristic = await service.GetCharacteristicAsync(new Guid("00002A25-0000-1000-8000-00805F9B34FB"));

                var val = await serialCharacteristic.ReadValueAsync();
                // Serial Number String (0x2A25) is decoded as UTF-8 text. On failure the error is
                // reported and the previous value, null at first, is kept.
                deviceSerialNumber = System.Text.Encoding.UTF8.GetString(val);
                mainPage.ChangeOneTouchStatus("Connected: " + deviceSerialNumber);
            }
            catch (Exception e)
            {
                VSAppCenter.TrackError(e, new Dictionary<string, string>());
            }
        }

		async void Verio_CharacteristicValueChanged(object sender, GattCharacteristicValueChangedEventArgs e)
		{
			System.Console.WriteLine("Recieving Verio Reponse");

           VerioHelper.GlucoseReadingRx parsed = await VerioHelper.parseMessage(e.Value, this, deviceSerialNumber);
            if (parsed != null)
			{
				// Only readings with a positive mg/dL value reach the main page; null parses are
				// dropped.
				if (parsed.mgdl > 0)
				{ 
			    	mainPage.AddCapturedOneTouchValue(parsed , false);
			    }
			}
			System.Console.WriteLine("Reponse Verio Parsed");
		}

        private async void Verio_GattServerDisconnected(object sender, EventArgs e)
        {
            mainPage.ChangeOneTouchStatus("Disconnected");

            try
            { 
                BluetoothDevice verioDevice = sender as BluetoothDevice;
                if (verioDevice != null)
                {
                    verioDevice.GattServerDisconnected -= Verio_GattServerDisconnected;
                }

            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
            }

            // Detaches from the old characteristic so a reconnect does not deliver each
            // notification twice.
            if ( null != notifyWriter)
            {
                notifyWriter.CharacteristicValueChanged -= Verio_CharacteristicValueChanged;
            }
            notifyWriter = null;
            commandWriter = null;

            // Resets VerioHelper's record counters so the next session starts from these values.
            VerioHelper.last_request_record = 0;
            VerioHelper.last_received_record = 0;
            VerioHelper.highest_record_number = -1;
            VerioHelper.number_of_records = -1;

            // The 600 ms wait exceeds RunActions' 500 ms poll. This lets the old loop see the stop
            // flag and clear the queue before StartOneTouch starts a new loop, which sets
            // stopActions back to false.
            stopActions = true;
            await Task.Delay(600);
            StartOneTouch();
        }

        public async Task AddToQueue(Action action, string description, bool waitForACK, bool waitForData)
		{
			QueueActionItem itemToAdd = new QueueActionItem { action = action, description = description, waitForACK = waitForACK, waitForData = waitForData };
			// Locked because RunActions dequeues from a concurrently running loop.
			lock (actionQueue)
                actionQueue.Enqueue(itemToAdd);
		}

        public async Task RunActions()
        {
            // Cleared on entry, so only a stop set after this point ends the loop.
            stopActions = false;
            while (!stopActions)
			{
       			if (!waitingForData && !waitingForACK)
				{
				    QueueActionItem item = null;
					lock (actionQueue) {
    					if (actionQueue.Count > 0) {
						item = actionQueue.Dequeue();
						// Flags are set inside the lock together with the dequeue, so no other
						// item can be taken in between.
						waitingForData = item.waitForData;
						waitingForACK = item.waitForACK;
    					}
					}
					if ( item != null)
					{
						// Not awaited. An async lambda passed as Action returns at its first
						// await, so the write may still be running when the loop continues.
						Task task = new Task(item.action);
						task.Start();
                	}
				}
				await Task.Delay(500);
			}
            // On stop, pending commands are discarded and both flags cleared, so the next session
            // starts with an empty queue.
            lock (actionQueue)
            {
                waitingForData = false;
                waitingForACK = false;
                actionQueue = new Queue<QueueActionItem>();
            }
		}

        /// <summary>
        /// Lets the user pick any device; a non-matching name shows an error and reopens the picker
        /// after 3 s. A match is connected and notifications started, then StartOneTouch runs the
        /// normal connect.
        /// </summary>
        public  async void StartPairOther()
        {
            mainPage.ChangeOneTouchStatus("Pairing...");
            Console.WriteLine("StartPairOther()");
            var options = new RequestDeviceOptions()
            {
                AcceptAllDevices = true,

            };
            InTheHand.Bluetooth.Bluetooth.AdvertisementReceived +=
                new EventHandler<BluetoothAdvertisingEvent>(Bluetooth_AdvertisementReceived);
            var bleDevice = await InTheHand.Bluetooth.Bluetooth.RequestDeviceAsync(options);

            if (bleDevice != null)
            {
                if (supportedPrefixes.Any(y => bleDevice.Name.ToLower().StartsWith(y)))
                {
                    mainPage.oneTouchPairVisible = false;
                    if (!bleDevice.Gatt.IsConnected)
                    {
                        await bleDevice.Gatt.ConnectAsync();
                    }

                
                    var services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                    var service = services.FirstOrDefault();
                    if (service != null)
                    {
                        await Task.Delay(600);
                        bool isAvailable = false;
            
                        while (!isAvailable)
                        {
                            mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[1]);
                            isAvailable = await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();
            
                            await Task.Delay(500);
                        }

                        await InTheHand.Bluetooth.Bluetooth.GetPairedDevicesAsync();

                        notifyWriter = await service.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                        await notifyWriter.StartNotificationsAsync();


                        // Command queuing happens in StartOneTouch via ConnectBLE, which fetches
                        // the characteristic again and attaches the handler.
                        StartOneTouch();
                    }
                }
                else
                {
                    mainPage.ChangeOneTouchStatus("Wrong device selected!");
                    await Task.Delay(3000);
                    StartPairOther();
                }
            }
        }

        private void Bluetooth_AdvertisementReceived(object sender, BluetoothAdvertisingEvent e)
        {
        }

        /// <summary>
        /// Same sequence as StartPairOther, including the retry on a wrong device.
        /// </summary>
        public async void StartPairSamsung()
    {
        mainPage.ChangeOneTouchStatus("Pairing...");
        System.Console.WriteLine("StartPairOther()");
        var options = new RequestDeviceOptions()
        {
            AcceptAllDevices = true,

        };
        InTheHand.Bluetooth.Bluetooth.AdvertisementReceived +=
            new EventHandler<BluetoothAdvertisingEvent>(Bluetooth_AdvertisementReceived);
        var bleDevice = await InTheHand.Bluetooth.Bluetooth.RequestDeviceAsync(options);

        if (bleDevice != null)
        {
            if (supportedPrefixes.Any(y => bleDevice.Name.ToLower().StartsWith(y)))
            {
                mainPage.oneTouchPairVisible = false;
                if (!bleDevice.Gatt.IsConnected)
                {
                    await bleDevice.Gatt.ConnectAsync();
                }

                var services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
                var service = services.FirstOrDefault();
                if (service != null)
                {
                    await Task.Delay(600);
                    bool isAvailable = false;

                    while (!isAvailable)
                    {
                        mainPage.ChangeOneTouchStatus(mainPage.StatusFlasherStrings[1]);
                        isAvailable = await InTheHand.Bluetooth.Bluetooth.GetAvailabilityAsync();

                        await Task.Delay(500);
                    }

                    await InTheHand.Bluetooth.Bluetooth.GetPairedDevicesAsync();

                    notifyWriter = await service.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
                    await notifyWriter.StartNotificationsAsync();


                    StartOneTouch();
                }
            }
            else
            {
                mainPage.ChangeOneTouchStatus("Wrong device selected!");
                await Task.Delay(3000);
                StartPairSamsung();
            }
        }
    }
    /// <summary>
    /// Subscribes without removing first; Verio_GattServerDisconnected removes its handler on each
    /// disconnect.
    /// </summary>
    private async Task ConnectBLE(BluetoothDevice bleDevice)
		{
                bleDevice.GattServerDisconnected += Verio_GattServerDisconnected;
                if (!bleDevice.Gatt.IsConnected)
                {
                    await bleDevice.Gatt.ConnectAsync();
                }

                await AssociateSerialNumber(bleDevice);

                var services = await bleDevice.Gatt.GetPrimaryServicesAsync(new Guid("af9df7a1-e595-11e3-96b4-0002a5d5c51b"));
				var service = services.FirstOrDefault();
				if (service != null)
				{
        			notifyWriter = await service.GetCharacteristicAsync(new Guid("af9df7a3-e595-11e3-96b4-0002a5d5c51b"));
					// Handler is attached before notifications start so no early response is
					// missed.
					notifyWriter.CharacteristicValueChanged += Verio_CharacteristicValueChanged;
					await notifyWriter.StartNotificationsAsync();

					commandWriter = await service.GetCharacteristicAsync(new Guid("af9df7a2-e595-11e3-96b4-0002a5d5c51b"));

                    // Not awaited: the loop runs in the background and takes the commands queued
                    // below in order.
                    RunActions();                   

					// The first command waits only for an ACK; each later one waits for an ACK and
					// data before the next is sent.
					await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getAckCMD());},
						"VerioHelper.getAckCMD()", true, false );

					await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTimeCMD()); }, 
						"VerioHelper.getTimeCMD()", true, true  );
					await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getTcounterCMD()); },
						"VerioHelper.getTcounterCMD()", true, true);
					await AddToQueue(async () => { await commandWriter.WriteValueWithResponseAsync(VerioHelper.getRcounterCMD()); },
						"VerioHelper.getRcounterCMD()", true, true);
				}
		}


	}
}
