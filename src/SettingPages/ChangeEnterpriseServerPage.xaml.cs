/*
 * Settings page for the enterprise server URL: it shows Security.SOEURL when it appears, writes
 * the entered text into the stored Settings on save, and puts the shown value back on cancel.
 */
using System;
using Microsoft.Maui.Controls.Xaml;
using RALNEVEX.DataModels.Models;
using static RALNEVEX.Dal;

namespace RALNEVEX.SettingPages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class ChangeEnterpriseServerPage
{
    public ChangeEnterpriseServerPage()
    {
        InitializeComponent();
        BindingContext = this;
    }

    protected override async void OnAppearing()
    {
        BindingContext = this;
        urlEntry.Text = Security.SOEURL;
        base.OnAppearing();
    }

    private void Save_Tapped(object sender, EventArgs e)
    {
        Settings settings = SettingsStore.GetSettings();
        // With nothing stored yet, a new Settings object is saved instead.
        if (settings is null) settings = new Settings();
        settings.SOEURL = urlEntry.Text;
        SettingsStore.SaveChanges(settings);
    }

    private void Cancel_Tapped(object sender, EventArgs e)
    {
        // Only the entry text is reset; the store is not touched.
        urlEntry.Text = Security.SOEURL;
    }

}
