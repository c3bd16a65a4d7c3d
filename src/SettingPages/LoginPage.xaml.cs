/*
 * Code-behind for a login page that is its own binding source. Each property setter raises
 * PropertyChanged with its own name, so the view refreshes. TryLogin turns on the activity
 * indicator and awaits Security.TryLogin with the entered credentials. It then records the result
 * in IsLoginFail and, on success, pushes one of two pages depending on whether the user is a
 * patient.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Xaml;

namespace RALNEVEX.SettingPages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage, INotifyPropertyChanged
{
	public event PropertyChangedEventHandler PropertyChanged;

	/// <summary>
	/// CallerMemberName supplies the calling property's name, so setters call this without
	/// arguments.
	/// </summary>
	protected void RaisePropertyChangedEvent([CallerMemberName] string propertyName = null) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

	/// <summary>
	/// A new command is built on each read. Its parameter is cast to string, parsed as a Uri and
	/// handed to the platform launcher.
	/// </summary>
	public ICommand OpenURLCommand => new DelegateCommand(new Action<object>(this.OpenURL));

	public async void OpenURL(object url) => await Launcher.TryOpenAsync(new Uri(url as string));

	public LoginPage()
	{
		this.InitializeComponent();
		// Bindings in the XAML resolve against this page's own properties and commands.
		this.BindingContext = this;
	}

	public ICommand LoginCommand => new DelegateCommand(new Action(this.TryLogin));

	private bool _isLoginFail = false;

	public bool IsLoginFail
	{
		get => this._isLoginFail;
		set
		{
			this._isLoginFail = value;
			// Both error texts get the same message whether the flag is set or cleared. Only the
			// colors depend on it.
			this.UsernameErrorText = "Invalid username or password";
			this.PasswordErrorText = "Invalid username or password";
			// Reads the property after the field was assigned, so true gives red and false gives
			// black.
			this.UsernameTextColor = this.IsLoginFail ? Colors.Red : Colors.Black;
			this.PasswordTextColor = this.IsLoginFail ? Colors.Red : Colors.Black;
			this.RaisePropertyChangedEvent();
		}
	}

	private string _username = null;

	public string Username
	{
		get => this._username;
		set
		{
			this._username = value;
			this.RaisePropertyChangedEvent();
		}
	}

	private string _password = null;

	public string Password
	{
		get => this._password;
		set
		{
			this._password = value;
			this.RaisePropertyChangedEvent();
		}
	}

	private string _usernameErrorText = null;

	public string UsernameErrorText
	{
		get => this._usernameErrorText;
		set
		{
			this._usernameErrorText = value;
			this.RaisePropertyChangedEvent();
		}
	}

	private string _passwordErrorText = null;

	public string PasswordErrorText
	{
		get => this._passwordErrorText;
		set
		{
			this._passwordErrorText = value;
			this.RaisePropertyChangedEvent();
		}
	}

	private Color _usernameTextColor;

	public Color UsernameTextColor
	{
		get => this._usernameTextColor;
		set
		{
			this._usernameTextColor = value;
			this.RaisePropertyChangedEvent();
		}
	}

	private Color _passwordTextColor;

	public Color PasswordTextColor
	{
		get => this._passwordTextColor;
		set
		{
			this._passwordTextColor = value;
			this.RaisePropertyChangedEvent();
		}
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		this.usernameEntry.Focus();
		Listener.Reset();
		this.TitleSpan.Text = "GarvaRex Mobile Gateway";
	}

	private void usernameEntry_Completed(object sender, EventArgs e)
	{
		// Pressing return in the username entry moves focus to the password entry.
		this.passwordEntry.Focus();
	}

	public async void TryLogin()
	{
        ShowActivityIndicator = true;
        bool loginSucceeded = await Security.TryLogin(Username,Password);

        // A failed login leaves the page in place with red error styling. Success clears it before
        // navigating.
        IsLoginFail = !loginSucceeded;
		if(!IsLoginFail)
		{
			if(Security.CurrentUserIsPatient)
            {
				await this.Navigation.PushAsync(new AssignDevicesPage());
			}
            else
            {
				await this.Navigation.PushAsync(new SelectSitePage());
			}
		}
        // Reached after a failed login or once the pushed page has been shown, so the indicator is
        // off on return.
        ShowActivityIndicator = false;
    }

    private bool _showActivityIndicator = false;

    public bool ShowActivityIndicator
    {
        get => this._showActivityIndicator;
        set
        {
            this._showActivityIndicator = value;
            this.RaisePropertyChangedEvent();
        }
    }
}
