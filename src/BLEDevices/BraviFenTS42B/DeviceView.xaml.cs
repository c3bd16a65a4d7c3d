/*
 * Shows temperature readings from a Bluetooth thermometer in a MAUI view. The view is its own
 * binding context and hands Bluetooth work to a Device object built with a reference back to this
 * view. Readings come in through AddCapturedViewData, which runs on the main thread, skips capture
 * times already listed, saves new readings to the store and adds them to the observable list. In
 * connect mode, once any device is paired, a background loop runs every three seconds: it uploads
 * pending stored readings and removes each uploaded one from the list. Dispose stops listening,
 * signals the loop to end and releases the handler and device.
 */
using InTheHand.Bluetooth;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using static RALNEVEX.BLEDevices.BLEDevice;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.RestAPI.CRACRequest;
using static RALNEVEX.RestAPI.CRACResponse;
using System.Net.Http;

namespace RALNEVEX.BLEDevices.BraviFenTS42B
{
    public partial class DeviceView : ContentView, IBLEDevice
    {
        /// <summary>
        /// One row of the reading list, built from a reading and copied into the store model when
        /// it is captured.
        /// </summary>
        public class ViewData
        {
            public double Temperature { get; set; }
            public DataModels.Models.BraviFenTS42B.MeasurementSource Source { get; set; }
            public DataModels.Models.BraviFenTS42B.MeasurementUnit Unit { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
            /// <summary>
            /// Appends the unit to the number using the current culture, so 98.6 in Fahrenheit
            /// gives "98.6°F"; every other unit gets "°C".
            /// </summary>
            public string dTemperature { get { return Temperature.ToString() + (Unit == DataModels.Models.BraviFenTS42B.MeasurementUnit.Fahrenheit ? "°F" : "°C"); } }
            public int PatientID { get; set; }
        }

        /// <summary>
        /// Created in Init and set to null in Dispose; most members below forward to it.
        /// </summary>
        private Device device;
        private StatusHandler _statusHandler { get; set; }
        /// <summary>
        /// Raises a change notification so bindings follow when the handler is replaced or cleared.
        /// </summary>
        public StatusHandler statusHandler
        {
            get
            {
                return _statusHandler;
            }
            set
            {
                _statusHandler = value;
                OnPropertyChanged(nameof(statusHandler));
            }
        }
        /// <summary>
        /// Guards LVViewData wherever items are added or removed.
        /// </summary>
        private object LVViewDataLock = new();
        private ObservableCollection<ViewData> _LVViewData;
        public ObservableCollection<ViewData> LVViewData
        {
            get
            {
                // Creates an empty collection on first read so bindings never see null; the setter
                // raises no notification.
                _LVViewData ??= [];
                return _LVViewData;
            }
            set { _LVViewData = value; }
        }

        /// <summary>
        /// Readings are keyed by CaptureDateTime, so a reading whose capture time is already listed
        /// is ignored. A reading that is not yet stored is saved and shown. A stored one is shown
        /// only when isInitialLoad is true, so reloading stored readings displays them, while a
        /// live repeat of a stored reading is neither saved again nor shown.
        /// </summary>
        public void AddCapturedViewData(ViewData x, bool isInitialLoad)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (LVViewDataLock)
                {
                    if (!LVViewData.Any(y => y.CaptureDateTime == x.CaptureDateTime))
                    {
                        // The flag decides whether the row is displayed; saving happens only in
                        // the branch below.
                        bool shouldSave = isInitialLoad;
                        DataModels.Models.BraviFenTS42B m = new()
                        {
                            Value = x.Temperature,
                            Source = x.Source,
                            Unit = x.Unit,
                            CaptureDateTime = x.CaptureDateTime,
                            SerialNumber = x.SerialNumber,
                            PatientID = x.PatientID
                        };
                        if (!Dal.BraviFenTS42BStore.HasItemWithDate(m))
                        {
                            Dal.BraviFenTS42BStore.SaveChanges(m);
                            shouldSave = true;
                        }
                        if (shouldSave)
                        {
                            LVViewData.Add(x);
                            OnPropertyChanged(nameof(LVViewData));
                        }
                    }
                }
            });
        }
        /// <summary>
        /// The two frame flags raise change notifications so the XAML can show either the connect
        /// frame or the pairing frame.
        /// </summary>
        private bool _IsConnectFrameVisible { get; set; }
        public bool IsConnectFrameVisible
        {
            get
            {
                return _IsConnectFrameVisible;
            }
            set
            {
                _IsConnectFrameVisible = value;
                OnPropertyChanged(nameof(IsConnectFrameVisible));
            }
        }
        private bool _IsPairFrameVisible { get; set; }
        public bool IsPairFrameVisible
        {
            get
            {
                return _IsPairFrameVisible;
            }
            set
            {
                _IsPairFrameVisible = value;
                OnPropertyChanged(nameof(IsPairFrameVisible));
            }
        }

        /// <summary>
        /// The handler and binding context are set before InitializeComponent, so bindings resolve
        /// on first load; Init is not awaited, so the constructor returns before mode setup has
        /// finished.
        /// </summary>
        public DeviceView(BLEDevice.ViewMode viewMode)
        {
            statusHandler = new StatusHandler();
            BindingContext = this;
            InitializeComponent();
            Init(viewMode);
        }

        public async Task Init(BLEDevice.ViewMode viewMode)
        {
            BindingContext = this;
            // Built before the mode switch because connect mode calls into it.
            device = new(this);
            SwitchViewMode(viewMode);
        }

        public async Task SwitchViewMode(BLEDevice.ViewMode viewMode)
        {
            // Any other view mode leaves the view unchanged.
            switch (viewMode)
            {
                case BLEDevice.ViewMode.Connecting:
                    await InitConnectViewMode();
                    break;

                case BLEDevice.ViewMode.Pairing:
                    await InitPairingViewMode();
                    break;
            }
        }

        public List<string> SupportedPrefixes()
        {
            return device.SupportedPrefixes();
        }

        /// <summary>
        /// This view does not open connections through this member; it always throws.
        /// </summary>
        public Task ConnectBLE(BluetoothDevice bleDevice)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both values go on the shared handler that the UI binds to.
        /// </summary>
        public async Task ChangeStatus(string status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }

        public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            ChangeStatus(status.Value, shouldBlink);
        }

        public async Task InitPairingViewMode()
        {
            IsConnectFrameVisible = false;
            IsPairFrameVisible = true;
            ChangeStatus(StatusHandler.Strings.ClickToPair, false);
        }

        /// <summary>
        /// Clears the device's assigning and pairing flags first. Listening, the store load and the
        /// upload loop start only when IsAnyPaired reports a paired device; otherwise the connect
        /// frame stays hidden.
        /// </summary>
        public async Task InitConnectViewMode()
        {
            device.isAssigning = false;
            device.isPairing = false;
            IsPairFrameVisible = false;
            IsConnectFrameVisible = await device.IsAnyPaired();
            if (IsConnectFrameVisible)
            {
                device.StartListening();
                device.LoadStore();
                StartUploadProcess();
            }
        }

        /// <summary>
        /// The loop only sees stopUploadProcess at the top of a pass, so it can keep running for up
        /// to one pass plus its three-second delay after this returns.
        /// </summary>
        public async Task Dispose()
        {
            device.CancelConnectTask();
            device.StopListening();
            stopUploadProcess = true;
            statusHandler.Dispose();
            statusHandler = null;
            device = null;
        }

        public virtual Task StartPairing()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Tap handler wired from the XAML pairing frame.
        /// </summary>
        private void PairTapped(object sender, EventArgs e)
        {
            device.StartPairing();
        }

        public async Task StartListeningForSerialNumber(BluetoothDevice bleDevice)
        {
            device.StartListeningForSerialNumber(bleDevice);
        }

        public string GetSerialNumber()
        {
            return device.deviceSerialNumber;
        }

        /// <summary>
        /// Matches on capture time, value, source and unit and removes only the first match; if
        /// nothing matches, nothing changes.
        /// </summary>
        public void RemoveCapturedValue(DataModels.Models.BraviFenTS42B y)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                lock (LVViewDataLock)
                {
                    var x = LVViewData.Where(x => x.CaptureDateTime == y.CaptureDateTime && x.Temperature == y.Value && x.Source == y.Source && x.Unit == y.Unit).FirstOrDefault();
                    if (x != null)
                    {
                        LVViewData.Remove(x);
                        OnPropertyChanged(nameof(LVViewData));
                    }
                }
            });
        }

        private bool stopUploadProcess = false;

        /// <summary>
        /// A failed or null response leaves the item pending, so it is retried on the next pass. An
        /// exception ends the current pass early, is logged, and the loop resumes after the delay.
        /// </summary>
        private async Task MonitorForUploadTask()
        {
            while (!stopUploadProcess)
            {
                try
                {
                    List<DataModels.Models.BraviFenTS42B> PendingUploads = Dal.BraviFenTS42BStore.GetAllPendingUploads();
                    foreach (DataModels.Models.BraviFenTS42B x in PendingUploads)
                    {
                        BraviFenTS42BRequest req = new()
                        {
                            CaptureDateTime = x.CaptureDateTime,
                            Value = x.Value,
                            Source = x.Source.ToString(),
                            Unit = x.Unit.ToString(),
                            SerialNumber = x.SerialNumber,
                            PatientID = x.PatientID,
                            DeviceType = "Temperature"
                        };
                        BraviFenTS42BResponse res = await CRACMethods.SubmitBraviFenTS42B(req, Security.SOEURL);
                        if (res != null && res.IsSuccess)
                        {
                            x.IsUploaded = true;
                            Dal.BraviFenTS42BStore.SaveChanges(x);
                            // Removing the row after saving means the list shows only readings
                            // still waiting to upload.
                            RemoveCapturedValue(x);
                        }
                    }
                }
                catch (Exception ex)
                {
                    VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                }
                await Task.Delay(3000);
            }
            // Clearing the field lets a later StartUploadProcess call start a new loop.
            monitorForUploadTask = null;
        }

        private Task monitorForUploadTask = null;
        public async Task StartUploadProcess()
        {
            // Starts a loop only when no task is recorded, so repeated calls while a loop is
            // running do not start a second one.
            monitorForUploadTask ??= Task.Run(() => MonitorForUploadTask());
        }

        public string BLEDeviceType()
        {
            return device.BLEDeviceType();
        }

        /// <summary>
        /// Forwarded to the device; new readings carry this ID into the store and into upload
        /// requests.
        /// </summary>
        public void SetPatientID(int patientID)
        {
            device.PatientID = patientID;
        }
    }
}
