/*
 * Shows the Bluetooth devices around the phone by serial number and lets the user assign each one
 * to the current patient, or remove it. When the page appears, it pairs the known device views
 * with paired Bluetooth devices and with stored pairing records. It then polls each device for its
 * serial number until every one is found or the page goes away. Each new serial is looked up on
 * the server, and the result is added as a row of LVViewData. A tap on a row's button sends an
 * assign or un-assign request and rewrites that row from the reply.
 */
using InTheHand.Bluetooth;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

using System.Threading.Tasks;

using RALNEVEX;
using static RALNEVEX.RestAPI.CRACResponse;
using static RALNEVEX.RestAPI.CRACRequest;
using System.CodeDom.Compiler;
using RALNEVEX.BLEDevices;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;
namespace RALNEVEX.SettingPages
{
    public partial class AssignDevicesPage : ContentPage, INotifyPropertyChanged
    {
        bool _showActivityIndicator;
        /// <summary>
        /// Links one device view to the Bluetooth device it listens on. That Bluetooth device is
        /// null for entries that come from stored pairing records. serialNumber stays empty until
        /// the device reports one, and startedListening makes sure listening is started only once
        /// per entry.
        /// </summary>
        public class PairInfo
        {
            public BluetoothDevice pairedDevice { get; set; }
            public IBLEDevice device { get; set; }
            public string serialNumber { get; set; }
            public bool startedListening { get; set; }

           
        }
        List<PairInfo> pairInfos;
        /// <summary>
        /// A new source is made on each appearance and cancelled in OnDisappearing, which ends the
        /// polling loop.
        /// </summary>
        CancellationTokenSource listening;

        /// <summary>
        /// One row of the list, kept as display strings; AssignText also decides which request
        /// AssignTapped sends.
        /// </summary>
        public class ViewData
        {
            public string Name { get; set; }
            public string SerialNumber { get; set; }
            public string IsAssignedToCurrentPatient { get; set; }
            public string AssignedTo { get; set; }
            public string AssignText { get; set; }
        }
        ObservableCollection<ViewData> _LVViewData;
        /// <summary>
        /// Created on first read, so bindings and AddViewData never see null.
        /// </summary>
        public ObservableCollection<ViewData> LVViewData
        {
            get
            {
                if (_LVViewData == null)
                {
                    _LVViewData = new ObservableCollection<ViewData>();
                }
                return _LVViewData;
            }
            set
            {
                _LVViewData = value;
            }
        }

        /// <summary>
        /// Width of the grid column that is hidden for patient users (0) and fills the leftover
        /// space for other users; the change is reported through both the page's own event and
        /// BindableObject.OnPropertyChanged.
        /// </summary>
        public GridLength ShouldShow
        {
            get { return _ShouldShow; }
            set
            {
                _ShouldShow = value;
                OnPropertyChanged("ShouldShow");
                RaisePropertyChangedEvent("ShouldShow");
            }
        }

        GridLength _ShouldShow { get; set; } = new GridLength(0);
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public bool ShowActivityIndicator
        {
            get { return _showActivityIndicator; }
            set
            {
                _showActivityIndicator = value;
                RaisePropertyChangedEvent("ShowActivityIndicator");
            }
        }
        /// <summary>
        /// Writes to the shared statusHandler, whose Status and ShouldBlink drive the page's status
        /// label.
        /// </summary>
        public async Task ChangeStatus(String status, bool shouldBlink)
        {
            statusHandler.Status = status;
            statusHandler.ShouldBlink = shouldBlink;
        }
		/// <summary>
		/// Changes the blinking status of the main Label on this page
		/// </summary>
		/// <returns>The status.</returns>
		/// <param name="status">Status.</param>
		/// <param name="shouldBlink">Should it be blinking this new status</param>
		public async Task ChangeStatus(StatusHandler.Strings status, bool shouldBlink)
        {
            // Forwards the text held in the predefined string to the plain-text overload.
            ChangeStatus(status.Value,shouldBlink);
        }
		/// <summary>
		/// We can get the handle on our statushandler from this object from  our parent object
		/// </summary>
		/// <value>The status handler.</value>
		public StatusHandler statusHandler
        {
            get
            {
                return _statusHandler;
            }
            set
            {
                _statusHandler = value;
                OnPropertyChanged("statusHandler");
            }
        }
        StatusHandler _statusHandler { get; set; }
        /// <summary>
		/// This is the constructor of the page
		/// </summary>
		public AssignDevicesPage()
        {
            // Made before InitializeComponent, so ChangeStatus always has a handler to write to.
            statusHandler = new StatusHandler();
            InitializeComponent();
        }
        protected async override void OnAppearing()
        {
            // Set on each appearance, so the XAML binds to this page's own properties such as
            // LVViewData, ShouldShow and ShowActivityIndicator.
            BindingContext = this;
            DeterminGridColumns();
            Title = "Assign Devices to " + Security.CurrentPatientInfoDisplay;
            base.OnAppearing();
            listening = new CancellationTokenSource();
            try
            {
                // Awaited on the UI thread, where the list and the indicator are bound; the page
                // has already appeared.
                await StartListeningForSerialNumbers(listening.Token);
            }
            catch (Exception ex)
            {
                VSAppCenter.TrackError(ex, new Dictionary<string, string>());
                // A failed server lookup inside the polling loop ends up here, so the indicator it
                // turned on is turned off again and the error text is shown as the status.
                ShowActivityIndicator = false;
                ChangeStatus(ex.Message, false);
            }
        }
        private async Task DeterminGridColumns()
        {
            if (Security.CurrentUserIsPatient)
            {
                ShouldShow = new GridLength(0);
            }
            else
            {
                ShouldShow = new GridLength(1, GridUnitType.Star);
            }

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Polling stops with the page; the next appearance starts it again.
            listening.Cancel();
        }
        /// <summary>
        /// Rows are kept unique by serial number, so a device that reports the same serial again
        /// adds no second row.
        /// </summary>
        public void AddViewData(ViewData x)
        {
            if (!LVViewData.Any(y => y.SerialNumber == x.SerialNumber))
            {
                LVViewData.Add(x);
                OnPropertyChanged("LVViewData");
            }

        }
        /// <summary>
        /// Changes the given object in place and returns it. Example: response PatientId 0 gives
        /// "Assign", "No" and an empty AssignedTo. PatientId equal to the current patient gives
        /// "Un-Assign" and "Yes". Any other positive ID gives "Re-Assign" for staff users, while
        /// patient users keep "Assign". With last name L, first name F and visible ID 7, AssignedTo
        /// becomes "L, F (7)"; with no first name it becomes "L (7)".
        /// </summary>
        public async Task<ViewData> FillViewDataItems(ViewData viewData, RALNEVEX.RestAPI.CRACResponse.DeviceResponse deviceResponse)
        {
            viewData.AssignedTo = "";
            viewData.AssignText = "Assign";
            viewData.IsAssignedToCurrentPatient = "No";
            if (deviceResponse.PatientId > 0)
            {
                if(Security.CurrentPatientID == deviceResponse.PatientId)
                {
                    viewData.IsAssignedToCurrentPatient = "Yes";
                    viewData.AssignText = "Un-Assign";
                }
                else
                {
                    if (!Security.CurrentUserIsPatient) { 
                        viewData.AssignText = "Re-Assign";
                    }
                    
                }
      
                viewData.AssignedTo = deviceResponse.Lastname + (string.IsNullOrEmpty(deviceResponse.Firstname) ? "" : ", " + deviceResponse.Firstname) + " (" + deviceResponse.VisibleId + ")";

            }
            return viewData;
        }


        public async Task StartListeningForSerialNumbers(CancellationToken token)
        {
            ChangeStatus(StatusHandler.Strings.Initializing, false);
            var devices = new List<IBLEDevice>();
            foreach (ContentView x in Devices.listOfDevices)
            {
                devices.Add(x as IBLEDevice);
            }
            // Each device view is checked by name prefix against the phone's paired Bluetooth
            // devices.
            IReadOnlyCollection<BluetoothDevice> pairedBluetoothDevices = await Bluetooth.GetPairedDevicesAsync();

            List<BLEPairedDevice> blePairedDevices = BLEPairedDeviceStore.GetAll();

            pairInfos = new List<PairInfo>();

            // This is a cross join: a paired device is matched with every device view that has a
            // prefix its lowercased name starts with. A paired device with a null name matches
            // nothing, and one that fits two views gives two entries.
            pairInfos = (from pd in pairedBluetoothDevices
                         from d in devices
                         where d.SupportedPrefixes().Any(sd => pd.Name?.ToLower().StartsWith(sd) == true)
                         select new { pd, d }).Select(b => new PairInfo { pairedDevice = b.pd, device = b.d, startedListening = false }).ToList();

            // Adds device views whose type is among the stored pairing records. These have no
            // Bluetooth device, so their row name falls back to the device type. A view can appear
            // both here and in the list above.
            pairInfos.AddRange((from d in devices
                         where blePairedDevices.Any(x => x.bleDeviceType == d.BLEDeviceType())
                         select d).Select(d => new PairInfo { pairedDevice = null, device = d, startedListening = false }).ToList());

            if (pairInfos.Count > 0)
            {
				ChangeStatus(RALNEVEX.BLEDevices.StatusHandler.Strings.Searching, true);

				// Polls every 700 ms while the page is shown, until every entry holds a non-empty
				// serial number, and only then reports that all were captured.
				while (!token.IsCancellationRequested && pairInfos.Any(x => string.IsNullOrEmpty(x.serialNumber)))
				{
					foreach (PairInfo x in pairInfos)
					{
						// Listening starts on the first pass for each entry, including entries
						// that are added without a Bluetooth device.
						if (!x.startedListening)
						{
							x.device.StartListeningForSerialNumber(x.pairedDevice);
							x.startedListening = true;
						}

						// An entry that already has its serial is skipped, so each device is
						// looked up on the server only once.
						if (string.IsNullOrEmpty(x.serialNumber))
						{
							x.serialNumber = x.device.GetSerialNumber();
							if (!string.IsNullOrEmpty(x.serialNumber))
							{
								ShowActivityIndicator = true;
								ViewData viewData = new ViewData
								{
									SerialNumber = x.serialNumber,
									Name = (x.pairedDevice == null ? x.device.BLEDeviceType() : x.pairedDevice.Name)
								};
								// One server lookup per new serial. It is awaited inside the loop,
								// so the other devices wait until the reply comes back.
								DeviceResponse deviceResponse = await CRACMethods.DeviceRequest(new DeviceRequest { SerialNumber = viewData.SerialNumber }, Security.CurrentUser);

								viewData = await FillViewDataItems(viewData, deviceResponse);

								AddViewData(viewData);

								ShowActivityIndicator = false;
							}
						}
					}
					// Sets the 700 ms gap between polling passes.
					await Task.Delay(700);
				}

				ChangeStatus("All serial numbers captured", false);
			}
            else
            {
				ChangeStatus(StatusHandler.Strings.NoPairedDevices.Value, false);
			}

        }
        async void AssignTapped(object sender, EventArgs e)
        {
            Button b = (Button)sender;

            ViewData viewData = (ViewData)b.BindingContext;
            // Finds the row in the list that has the same serial; if there is none, the tap does
            // nothing.
            viewData = LVViewData.Where(x => x.SerialNumber == viewData.SerialNumber).FirstOrDefault();
            if (viewData != null)
            {
                if(viewData.AssignText == "Assign" || viewData.AssignText == "Re-Assign")
                {
                    DeviceResponse deviceResponse = await CRACMethods.AssignDeviceRequest(new AssignDeviceRequest { 
                        SerialNumber = viewData.SerialNumber ,
                        PatientId = Security.CurrentPatientID
                    }, Security.CurrentUser);

                    viewData = await FillViewDataItems(viewData, deviceResponse);
                    
                    
                    
                }
                else if(viewData.AssignText == "Un-Assign")
                {
                    // -1 is sent in place of a patient ID. FillViewDataItems treats any reply
                    // PatientId of 0 or below as unassigned, so the row returns to "Assign".
                    DeviceResponse deviceResponseUa = await CRACMethods.AssignDeviceRequest(new AssignDeviceRequest
                    {
                        SerialNumber = viewData.SerialNumber,
                        PatientId = -1
                    }, Security.CurrentUser);
                    viewData = await FillViewDataItems(viewData, deviceResponseUa);
                }
                // FillViewDataItems returns the same row object, so IndexOf finds it. Setting it
                // back through the indexer raises a Replace notification, so the list redraws the
                // row's new strings, because ViewData itself raises no change events.
                LVViewData[LVViewData.IndexOf(viewData)] = viewData;
            }
        }
    }
}
