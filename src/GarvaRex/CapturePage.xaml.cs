/*
 * Builds a MAUI page listing the Bluetooth device views from Devices.listOfDevices, switching each
 * to Connecting mode and showing only those whose connect frame is visible. When none is shown, a
 * placeholder label is added instead. The list is rebuilt on first appearance or when the
 * navigation stack is deep enough for the platform. Every device view in the stack then receives
 * the current patient ID. Tapping the menu opens settings, and seven rapid taps open it with
 * hidden buttons shown.
 */
using RALNEVEX.BLEDevices;
using RALNEVEX.SettingPages;

namespace RALNEVEX.GarvaRex;

public partial class CapturePage : ContentPage
{
	public int PatientID { get; set; }

	bool isInitialLoad = true;

	List<ContentView> listOfViews = new List<ContentView>();

	public CapturePage()
	{
		InitializeComponent();
		BindingContext = this;

        NavigationPage.SetHasNavigationBar(this, false);

    }

	public void SetPatientID(int id)
	{
		PatientID = id;
	}

	public void StartCapturingBehind()
	{
		this.OnAppearing();
	}
	public void StopCapturingBehind()
	{
		this.OnDisappearing();
	}

	protected async override void OnAppearing()
	{
        bool loadDevices = false;

        // On iOS a stack count of one qualifies, while Android needs at least two; the first
        // appearance always reloads.
        if (Device.RuntimePlatform == "iOS")
        {
            loadDevices = Navigation.NavigationStack.Count >= 1 || isInitialLoad;
        }
        else if (Device.RuntimePlatform == "Android")
        {
            loadDevices = Navigation.NavigationStack.Count >= 2 || isInitialLoad;
        }

        if (loadDevices)
		{
			isInitialLoad = false;

			//Remove the Turn Bluetooth On label
			IView? childToRemove = null;
			// Only the first Label is taken, which is the placeholder added when no device view
			// was shown.
			foreach (var child in stackLayout.Children)
			{
				if (child is Label label)
				{
					childToRemove = child;
					break;
				}
			}

			if (childToRemove != null)
			{
				stackLayout.Children.Remove(childToRemove);
			}

			// Views from the previous load are removed before re-adding, so repeated appearances
			// do not duplicate children.
			listOfViews.ForEach(view => stackLayout.Children.Remove(view));
			listOfViews.Clear();

            //Connect each device
            foreach (ContentView view in Devices.listOfDevices)
			{
				await (view as IBLEDevice)!.SwitchViewMode(BLEDevice.ViewMode.Connecting);
				listOfViews.Add(view);
			}

			//Add each device to the stack
            bool hasView = false;
			foreach (ContentView view in listOfViews)
			{
				// IsConnectFrameVisible is resolved at runtime, so a view without that property
				// throws here.
				dynamic vi = view;
				if (vi.IsConnectFrameVisible)
				{
                    hasView = true;
                    stackLayout.Children.Add(view);
				}
			}

			base.OnAppearing();

            if (!hasView)
            {
                stackLayout.Children.Add(new Label { Text = StatusHandler.Strings.NoPairedDevices.Value , Style = (Style)Application.Current!.Resources["NoDevicesPairedLabel"]});
            }
        }

		//Set PatientId
		foreach (var child in stackLayout.Children)
		{
			// This runs on every appearance, even without a reload, so existing device views get a
			// changed PatientID.
			if (child is IBLEDevice device)
			{
				device.SetPatientID(PatientID);
			}
		}

		TitleLabel.Text = "GarvaRex Mobile Gateway";
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    async void OpenMenu(object? sender, EventArgs e)
    {
        SettingsPage stp = new SettingsPage() { };
        await Navigation.PushAsync(stp);
    }

    int secretMenuTapCount = 0;
    DateTime secretMenuLastTap = DateTime.Now;
    async void OpenSecretMenu(object? sender, EventArgs e)
    {
        // Taps half a second apart reach seven and open the page; a gap over one second restarts
        // the count at one.
        if ((DateTime.Now - secretMenuLastTap) > TimeSpan.FromSeconds(1))
        {
            secretMenuTapCount = 0;
        }
        secretMenuLastTap = DateTime.Now;
        secretMenuTapCount++;

        if (secretMenuTapCount == 7)
        {
            SettingsPage stp = new SettingsPage();
            stp.ShowSecretButtons();
            await Navigation.PushAsync(stp);
            secretMenuTapCount = 0;
        }
    }
}
