using Microsoft.Maui.Controls.Xaml;
using Newtonsoft.Json;
using static RALNEVEX.Dal;
using RALNEVEX.DataModels.Models;
using RALNEVEX.GarvaRex;

namespace RALNEVEX;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();

        // These assignments replace the values declared in App.xaml for the three keys.
        Application.Current.Resources["SOEURL"] = "https://portal.example/";
        Application.Current.Resources["SOEAppDeveloperKey"] = "<SOE_APP_DEVELOPER_KEY>";
        Application.Current.Resources["SOEAppDeveloperKeyName"] = "BLEHandlerForGarvarex";


        // A stored settings row wins over the built-in URL; only the first run persists the
        // default.
        var settings = SettingsStore.GetSettings();
        if (settings == null)
        {
            settings = new RALNEVEX.DataModels.Models.Settings();
            settings.SOEURL = Application.Current.Resources["SOEURL"].ToString();
            RALNEVEX.Dal.SettingsStore.SaveChanges(settings);
        }
        else
        {
            // Overwrites the resource so pages reading SOEURL see the saved address, not the
            // hard-coded one.
            Application.Current.Resources["SOEURL"] = settings.SOEURL;
        }

        // The navigation bar is hidden on the web page itself, so the NavigationPage shows no
        // header.
        var page = new GarvaRex.WebViewTest();
        NavigationPage.SetHasNavigationBar(page, false);
        var mainPage = new NavigationPage(page);
        MainPage = mainPage;
    }

    protected override void OnStart()
    {
        DependencyService.Get<IDevice>()?.CheckForUpdate();
    }

    protected override void OnSleep()
    {
    }

    protected override void OnResume()
    {
    }
}
