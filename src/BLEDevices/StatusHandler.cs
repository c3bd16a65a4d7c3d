namespace RALNEVEX.BLEDevices;

/// <summary>
/// Status label whose opacity blinks between 1 and 0 every 700 ms while ShouldBlink is true.
/// </summary>
public class StatusHandler : ContentView, IDisposable
{
    string _Status { get; set; } = Strings.Initializing.Value;
    public bool ShouldBlink { get; set; } = true;
    int _StatusOpacity { get; set; } = 1;

    bool shouldKeepRunning = true;

    public StatusHandler()
    {
        // Started without awaiting; the loop runs until Dispose clears the flag.
        StatusFlasher();
    }

    public string Status
    {
        get { return _Status; }
        set { _Status = value; OnPropertyChanged(nameof(Status)); }
    }
    public int StatusOpacity
    {
        get { return _StatusOpacity; }
        set { _StatusOpacity = value; OnPropertyChanged(nameof(StatusOpacity)); }
    }

    async Task StatusFlasher()
    {
        while (shouldKeepRunning)
        {
            // At opacity 1 with blinking on this yields 0; any other state yields 1, so turning
            // blinking off settles at 1.
            StatusOpacity = ((StatusOpacity == 1 ? !ShouldBlink : true) ? 1 : 0);
            await Task.Delay(700);
        }
    }

    public void Dispose()
    {
        shouldKeepRunning = false;
    }

    /// <summary>
    /// Each property builds a new instance, so compare Value, not references.
    /// </summary>
    public sealed class Strings
    {
        private Strings(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        public static Strings Searching
        {
            get { return new Strings("Waiting/Searching"); }
        }

        public static Strings CheckingBluetooth
        {
            get { return new Strings("Checking bluetooth availability"); }
        }

        public static Strings Connected
        {
            get { return new Strings("Connected"); }
        }

        public static Strings Disconnected
        {
            get { return new Strings("Disconnected"); }
        }

        public static Strings Initializing
        {
            get { return new Strings("Initializing"); }
        }

        public static Strings Pairing
        {
            get { return new Strings("Pairing"); }
        }

        public static Strings ClickToPair
        {
            get { return new Strings("Tap pair to pair new device"); }
        }

        public static Strings WrongDeviceSelected
        {
            get { return new Strings("Wrong device selected! Tap pair to try again"); }
        }

        public static Strings PairSuccess
        {
            // Composes the pair prompt onto the success text.
            get { return new Strings("Pair successful! " + ClickToPair.Value); }
        }

        public static Strings NoPairedDevices
        {
            get { return new Strings("Pair devices in settings to get started."); }
        }

        public static Strings SomethingWrong
        {
            get { return new Strings("Something went wrong. Please try again."); }
        }
    }
}
