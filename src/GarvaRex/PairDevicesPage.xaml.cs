using RALNEVEX;
using InTheHand.Bluetooth;
using System.Web;
using Microsoft.VisualBasic;
using RALNEVEX.BLEDevices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace RALNEVEX.GarvaRex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PairDevicesPage : ContentPage
{
	List<ContentView> listOfViews = new();

	public PairDevicesPage()
	{
		InitializeComponent();

		this.BindingContext = this;
	}

	protected async override void OnAppearing()
	{
		Listener.Init();

		// The list is filled only on the first appearance, so returning to the page reuses the
		// same views instead of adding each device a second time; leaving switched them to
		// connecting, so they are switched back to pairing.
		if (listOfViews.Count == 0)
		{
			foreach (var device in Devices.listOfDevices)
			{
				// Each device is switched to pairing mode before it is added, so its panel already
				// shows pairing when it enters the list.
				await (device as RALNEVEX.BLEDevices.IBLEDevice).SwitchViewMode(RALNEVEX.BLEDevices.BLEDevice.ViewMode.Pairing);

				listOfViews.Add(device);
			}

			foreach (var view in listOfViews)
			{
				stackLayout.Children.Add(view);
			}
		}
		else
		{
			foreach (var view in listOfViews)
			{
				await (view as RALNEVEX.BLEDevices.IBLEDevice).SwitchViewMode(RALNEVEX.BLEDevices.BLEDevice.ViewMode.Pairing);
			}
		}

		base.OnAppearing();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		StopCapturing();
	}

	private void StopCapturing()
	{
		Listener.StopListener();

		// Every device goes back to connecting mode, even one whose panel was never added.
		foreach(var device in Devices.listOfDevices)
		{
			(device as global::RALNEVEX.BLEDevices.IBLEDevice).SwitchViewMode(global::RALNEVEX.BLEDevices.BLEDevice.ViewMode.Connecting);
		}
	}

	public void Dispose()
	{
		// Removing the views from the layout lets them be shown again elsewhere.
		foreach(var view in listOfViews)
		{
			stackLayout.Children.Remove(view);
		}

		listOfViews.Clear();
	}
}
