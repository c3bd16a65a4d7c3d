/*
 * Rebuilds the device list on each appearance of the page: it waits until the page and
 * DeviceContainer have native handlers, clears the container, switches each device to connecting
 * mode, detaches it from any old layout, and re-adds only those whose connect frame is visible. A
 * flag stops overlapping refreshes. Tap handlers open the settings page, and a fast seven-tap
 * sequence also reveals its secret buttons. DelegateCommand wraps an action as an ICommand.
 */
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Platform;
using RALNEVEX.BLEDevices;
using RALNEVEX.SettingPages;
using SQLite;


namespace RALNEVEX;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CapturePage : ContentPage
{
	bool _isRefreshing;
	int secretMenuTapCount = 0;
	DateTime secretMenuLastTap = DateTime.Now;
	private bool isInitialLoad = true;

	List<ContentView> listOfViews = new List<ContentView>();

	public CapturePage()
	{
		InitializeComponent();
		// Bind the page itself so {Binding ...} on this page resolves correctly
		BindingContext = this;
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();

		RefreshAsync();
	}

	private static Task WaitForLoadedAsync(VisualElement ve)
	{
		// if already loaded, bail out
		if (ve?.IsLoaded == true && ve.Handler?.MauiContext != null)
			return Task.CompletedTask;

		var tcs = new TaskCompletionSource();
		// subscribe to Loaded once
		EventHandler loaded = null;
		// If Loaded fires before the handler has a MauiContext, the handler stays subscribed and
		// the task waits for a later Loaded event.
		loaded = (s, e) =>
		{
			// only go once the native handler (and MauiContext) exists
			if (ve.Handler?.MauiContext != null)
			{
				ve.Loaded -= loaded;
				tcs.TrySetResult();
			}
		};
		ve.Loaded += loaded;

		return tcs.Task;
	}
	private async Task RefreshAsync()
	{
		// OnAppearing does not await this call, so repeated appearances could overlap. The flag
		// makes a second call return at once, and the finally block clears it so a later
		// appearance can refresh again.
		if (_isRefreshing)
		{
			return;
		}
		_isRefreshing = true;
		try
		{
			// 0) wait for UI tree
			await WaitForLoadedAsync(this);
			await WaitForLoadedAsync(DeviceContainer);

			// 1) Clear the current list on the UI thread.
			await Dispatcher.DispatchAsync(() =>
			{
				DeviceContainer.Children.Clear();
			});

			// 2) Switch each device to connecting mode and detach it from its old parent
			var deviceViews = new List<ContentView>();
			foreach (var view in Devices.listOfDevices)
			{
				if (view is IBLEDevice dev)
					await dev.SwitchViewMode(RALNEVEX.BLEDevices.BLEDevice.ViewMode.Connecting);

				if (view is not null)
				{
					// remove it from whatever parent it still has
					await Dispatcher.DispatchAsync(() =>
					{
						// A view is detached from its previous layout before it is added to
						// DeviceContainer again.
						if (view.Parent is Layout oldParent)
							oldParent.Children.Remove(view);
					});

					deviceViews.Add(view);
				}
			}

			// 3) Fill the container with the visible devices on the UI thread.
			await Dispatcher.DispatchAsync(() =>
			{
				bool HasAtLeastOneVisibleDevice = false;

				foreach (var v in deviceViews)
				{
					bool isVisible = false;
					try
					{
						// IsConnectFrameVisible is looked up at runtime. A view without that
						// property throws, is caught below, and counts as hidden, and a null
						// result also counts as hidden.
						isVisible = (bool)(((dynamic)v)?.IsConnectFrameVisible ?? false);
					}
					catch
					{
					}

					if (isVisible)
					{
						DeviceContainer.Children.Add(v);
						HasAtLeastOneVisibleDevice = true;
					}
				}

				// If no device is visible, a centered label takes the place of the list.
				if (HasAtLeastOneVisibleDevice == false)
					DeviceContainer.Children.Add(new Label { Text = StatusHandler.Strings.NoPairedDevices.Value, Style = (Style)Application.Current.Resources["NoDevicesPairedLabel"], AutomationId = "NoDevicesLabel", HorizontalOptions = LayoutOptions.Center });

				TitleLabel.Text = "GarvaRex Mobile Gateway";
			});
		}
		catch (Exception)
		{
		}
		finally
		{
			_isRefreshing = false;
		}
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
	}

	private async void OpenMenu(object? sender, EventArgs e)
	{
		var navPage = new SettingsPage();

		await Navigation.PushAsync(navPage);
	}

	private async void OpenSecretMenu(object? sender, EventArgs e)
	{
		// Each tap must follow the previous one within one second, or the count restarts. For
		// example, six taps half a second apart followed by a two-second pause make the next tap
		// count 1 rather than 7.
		if ((DateTime.Now - secretMenuLastTap) > TimeSpan.FromSeconds(1))
		{
			secretMenuTapCount = 0;
		}

		secretMenuLastTap = DateTime.Now;
		secretMenuTapCount++;

		if (secretMenuTapCount == 7)
		{
			var navPage = new SettingsPage();

			navPage.ShowSecretButtons();

			await Navigation.PushAsync(navPage);

			// The count is reset only after navigation, so the next seven taps open the page
			// again.
			secretMenuTapCount = 0;
		}
	}
}

public class DelegateCommand : ICommand
{
	private readonly Action<object> _paction;
	private readonly Action _action;
	public DelegateCommand(Action action)
	{
		_action = action;
	}

	public DelegateCommand(Action<object> paction)
	{
		_paction = paction;
	}

	public void Execute(object parameter)
	{
		// The parameterless action runs only when no parameterized action was given.
		if (_paction == null)
		{
			_action();
			return;
		}

		_paction(parameter);
	}

	public bool CanExecute(object parameter)
	{
		return true;
	}
	/// <summary>
	/// Add and remove are empty, so subscribers are never notified, which fits CanExecute always
	/// returning true.
	/// </summary>
	public event EventHandler CanExecuteChanged
	{
		add { }
		remove { }
	}
}
