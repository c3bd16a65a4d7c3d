using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RALNEVEX;
using static RALNEVEX.Dal;
using RALNEVEX.DataModels.Models;
using RALNEVEX.SettingPages;
using SYRETIX;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace RALNEVEX.GarvaRex;

public partial class WebViewTest : ContentPage {
	CapturePage cPage;

	protected override async void OnAppearing() {
		base.OnAppearing();
		UiLogger.Append = AppendLabelOnMainThread; // Set up logging

		// Inform the WebView that it can start talking to us
		webViewElement.EvaluateJavaScriptAsync("RegisterAllForXamCom();");
	}

	private async void NavigateHome(object sender, EventArgs e) {
		StopCapture(); // Don't want to hog the BLE on a sign-in page
		webViewElement.Source = new Uri(new Uri(Security.SOEURL), "signout.aspx").ToString();
	}

	public WebViewTest() {
		this.InitializeComponent();
		// Set up the web view
		webViewElement.Source = new Uri(new Uri(Security.SOEURL), "bstrap2/signin.aspx").ToString();
		webViewElement.RegisterAction(ReceiveDataFromJavascript);
		webViewElement.Navigated += this.WebViewElement_Navigated;
	}

	private void WebViewElement_Navigated(object sender, WebNavigatedEventArgs e) {
	}

	

	/// <summary>
	/// The main method the web calls into
	/// </summary>
	/// <param name="data"></param>
	private void ReceiveDataFromJavascript(string data) {
		string secondaryData = "";
		try {
			// Only a message with exactly one ":=" is split. For "OpenURL:=x", data becomes
			// "OpenURL" and secondaryData becomes "x". Any other message keeps its full text and
			// leaves secondaryData empty, so a value that itself contains ":=" matches no case.
			string[] splitText = data.Split(":=");
			if (splitText.Length == 2) {
				data = splitText[0];
				secondaryData = splitText[1];
			}
		}
		catch (Exception) { }
		// The switch runs on the main thread because every branch touches the WebView, the
		// launcher or navigation.
		MainThread.InvokeOnMainThreadAsync(() => {
			switch (data) {

				case "OpenURLInWebView" :
					// We can navigate by changing the WebView URL
					webViewElement.Source = new Uri(secondaryData).ToString();
					break;

				case "OpenURL" : 
					Launcher.TryOpenAsync(secondaryData);
					break;

				case "GetPairedDeviceList":
					SendPairedDeviceListToJavascript();
					break;

				case "StartCapture":
					StartCapture();
					break;

				case "StopCapture":
					StopCapture();
					break;

				case "ShowPairing":
					ShowPairing();
					break;

				case "ShowOrHideDebug" :
					ShowOrHideDebug();
					break;

				case "PatientLoggedIn":
					GetPatientIDFromXamarin();
					// These calls run only after login, so the pairing and resources controls stay
					// hidden until a patient is signed in.
					webViewElement.EvaluateJavaScriptAsync("ShowPairingButton();");
					webViewElement.EvaluateJavaScriptAsync("ShowResourcesMenu();");
					break;

				case "NavigateToResourceLifestyle":
					Launcher.TryOpenAsync(new Uri("https://health.ucdavis.edu/healthyaging/featured/video/yx8Hs90iAnyD"));
					break;

				case "NavigateToResourceAgeing":
					Launcher.TryOpenAsync(new Uri("https://health.ucdavis.edu/healthy-aging/mini-medical-school/videos"));
					break;

			}
		});
	}
    public void AppendLabelOnMainThread(string text, bool appendNewLine) {
        MainThread.BeginInvokeOnMainThread(async () => {
			aLabel.Text += (text + (appendNewLine ? Environment.NewLine : ""));
			await logScroll.ScrollToAsync(aLabel, ScrollToPosition.End, true);
		});
    }	

	/// <summary>
	/// When the app is opened, Javascript will request a list of paired devices. Because it's a list of unknown size (one could imagine a life-logging scenario with thousands of devices) and we only have a single valueas a return,
	/// we need to return the list and fire it as a series of calls. The Javascript will accumulate them to a list, and finalize the list with a return
	/// </summary>
	public void SendPairedDeviceListToJavascript() {
		string ret = "[";
		// Devices are deduplicated by DeviceType, so the page receives each type once however many
		// devices share it.
		List<string> sentDevices = new List<string>();
        foreach (BLEPairedDevice d in BLEPairedDeviceStore.GetAll()) {
			string devType = d.DeviceType;
			if (!sentDevices.Contains(d.DeviceType)) {
				sentDevices.Add(devType);
				ret += ("'" + devType + "'" + ",");
			}

		}
		// Format for JS
		if (ret.Length > 1) {
			// Types A and B build "['A','B'," here, which becomes "['A','B']".
			ret = ret.TrimEnd(',') + "]";
		}
		else {
			ret = "[]";
		}
		webViewElement.EvaluateJavaScriptAsync("AddToListOfPairedDevices(" + ret + ");");
	}

	// We need the patientID for a number of activities
	public int PatientID { get; set; }
	/// <summary>
	/// We need to get the patient ID when we log into the application. It can't return a value, so we set a PatientID property and read it again when needed
	/// </summary>
	/// <returns></returns>
	public async Task GetPatientIDFromXamarin() {
		// The script result must be integer text, or int.Parse throws.
		PatientID = int.Parse(await webViewElement.EvaluateJavaScriptAsync("GetPatientIDForXamarin();"));
	}

	// Pair the device
	public async void ShowPairing() {
		await Navigation.PushAsync(new PairDevicesPage());
	}

	public async void ShowOrHideDebug() {
		logScroll.IsVisible = !logScroll.IsVisible;
		
	}

	/// <summary>
	/// Turn on BLE capture, in both the Android and iOS world and also within the WebView
	/// </summary>
	public async void StartCapture() {
		// One CapturePage is created on first start and reused for every later start and stop.
		if (cPage == null) {
			cPage = new CapturePage();
		}
		// A PatientID of zero or less counts as not yet fetched from the page.
		if (PatientID <= 0) {
			await GetPatientIDFromXamarin();
		}
		cPage.SetPatientID(PatientID);
		cPage.StartCapturingBehind();
		Listener.Init();
	}

	/// <summary>
	/// Turn off BLE capture, in both the Android and iOS world and also within the WebView
	/// </summary>
	public void StopCapture() {
		// Before the first start there is no capture page, so a stop does nothing.
		if (cPage != null) {
			cPage.StopCapturingBehind();
			Listener.StopListener();
		}
	}
}
