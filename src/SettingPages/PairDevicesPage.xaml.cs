/*
 * Shows the shared device views in pairing mode, adding them to stackLayout on the first
 * appearance and detaching them when Dispose runs.
 */
using System;
using System.Collections.Generic;
using RALNEVEX.BLEDevices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace RALNEVEX.SettingPages;

public partial class PairDevicesPage : ContentPage
{
    /// <summary>
    /// Views currently placed in stackLayout; while it is empty, the next appearance adds them.
    /// </summary>
    List<ContentView> listOfViews = new List<ContentView>();

    public PairDevicesPage()
    {
        InitializeComponent();
        BindingContext = this;
    }

    protected override async void OnAppearing()
    {
        if (listOfViews.Count == 0)
        {
            foreach (ContentView ble in Devices.listOfDevices)
            {
                await (ble as IBLEDevice).SwitchViewMode(BLEDevice.ViewMode.Pairing);
                listOfViews.Add(ble);
            }

            foreach (ContentView ble in listOfViews)
            {
                stackLayout.Children.Add(ble);
            }
        }
        base.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }

    public void Dispose()
    {
        // Detaches the shared views; clearing the list makes the next appearance add them again.
        foreach (ContentView ble in listOfViews)
        {
            stackLayout.Children.Remove(ble);
        }
        listOfViews.Clear();
    }
}
