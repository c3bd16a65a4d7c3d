using RALNEVEX.BLEDevices;

namespace RALNEVEX
{
    /// <summary>
    /// The legacy page: an Omron and a OneTouch panel, each with its status, pair button and
    /// readings, driven by OMRONBLE and OneTouchBLE, which start when the page first appears.
    /// </summary>
    public partial class MainPageOriginal : ContentPage
    {
        /// <summary>
        /// Every reading's CaptureDateTime, to the second and the same in every culture: the
        /// string is the reading's identity in the list, the store and the upload.
        /// </summary>
        public const string DateTimeDisplayFormat = "yyyy'-'MM'-'dd' 'HH':'mm':'ss";

        /// <summary>
        /// The drivers' statuses while they look for their meter: [0] searching, [1] checking
        /// Bluetooth.
        /// </summary>
        public List<string> StatusFlasherStrings = new List<string>
        {
            StatusHandler.Strings.Searching.Value,
            StatusHandler.Strings.CheckingBluetooth.Value,
        };

        readonly OMRONBLE omron;
        readonly OneTouchBLE oneTouch;
        bool started;

        public MainPageOriginal()
        {
            InitializeComponent();
            omron = new OMRONBLE(this);
            oneTouch = new OneTouchBLE(this);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (!started)
            {
                started = true;
                omron.StartOMRON();
                oneTouch.StartOneTouch();
            }
        }

        public bool omronPairVisible
        {
            set { MainThread.BeginInvokeOnMainThread(() => omronPairButton.IsVisible = value); }
        }

        public bool oneTouchPairVisible
        {
            set { MainThread.BeginInvokeOnMainThread(() => oneTouchPairButton.IsVisible = value); }
        }

        public void ChangeOmronStatus(string status)
        {
            MainThread.BeginInvokeOnMainThread(() => omronStatus.Text = status);
        }

        public void ChangeOneTouchStatus(string status)
        {
            MainThread.BeginInvokeOnMainThread(() => oneTouchStatus.Text = status);
        }

        public void AddCapturedOMRONValue(OMRONValues value, bool isInitialLoad)
        {
            MainThread.BeginInvokeOnMainThread(() => omronReadings.Children.Add(new Label
            {
                Text = value.Systolic + "/" + value.Diastolic + " mmHg, pulse " + value.PulseRate + ", " + value.CaptureDateTime,
            }));
        }

        public void AddCapturedOneTouchValue(VerioHelper.GlucoseReadingRx value, bool isInitialLoad)
        {
            MainThread.BeginInvokeOnMainThread(() => oneTouchReadings.Children.Add(new Label
            {
                Text = value.mgdl + " mg/dL, " + value.CaptureDateTime,
            }));
        }

        private void OmronPairTapped(object sender, EventArgs e)
        {
            omron.StartPair();
        }

        private void OneTouchPairTapped(object sender, EventArgs e)
        {
            oneTouch.StartPairOther();
        }

        public class OMRONValues
        {
            public int Systolic { get; set; }
            public int Diastolic { get; set; }
            public int MeanArterialPressure { get; set; }
            public int PulseRate { get; set; }
            public string CaptureDateTime { get; set; }
            public string SerialNumber { get; set; }
        }
    }
}
