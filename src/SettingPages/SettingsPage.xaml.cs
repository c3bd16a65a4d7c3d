/*
 * Settings screen whose handlers each push a newly built page onto the navigation stack. Each time
 * it appears it resets Listener and disposes the last stacked page if that is a PairDevicesPage.
 */
namespace RALNEVEX.SettingPages;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {

        InitializeComponent();

        // Stays hidden until ShowSecretButtons is called.
        ChangeServerAddressButton.IsVisible = false;
    }

    protected override void OnAppearing()
    {
        // Reset runs on every appearance, before the base handler.
        Listener.Reset();
        // Check if there is a PairDevicesPage
        if (Navigation.NavigationStack.Last() is PairDevicesPage previousPage)
        {
            previousPage.Dispose();
        }

        base.OnAppearing();
    }

    public void ShowSecretButtons()
    {
        ChangeServerAddressButton.IsVisible = true;
    }

    private async void PairDevices(object sender, EventArgs e)
    {
        // A new page is built per tap, so repeated taps stack separate instances.
        await Navigation.PushAsync(new PairDevicesPage());
    }

    private async void AssignDevices(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new LoginPage());
    }

    private async void ChangeEnterpriseServer(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new ChangeEnterpriseServerPage());
    }

    private async void ViewDeviceSerialNumbers(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new ViewDeviceSerialNumbersPage());
    }
}
