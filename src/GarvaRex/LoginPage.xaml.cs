/*
 * Login screen that is its own data source: the constructor sets BindingContext to the page, so
 * the XAML bindings read these properties and refresh when PropertyChanged is raised with the
 * property's name. LoginCommand runs TryLogin, which shows the activity indicator and checks the
 * bound Username and Password through Security. The result sets IsLoginFail, which sets the error
 * texts and colors. On success the page pushes a capture page for patients or a site selection
 * page for everyone else.
 */
#nullable disable

using System.ComponentModel;

namespace RALNEVEX.GarvaRex;

using System;
using System.Windows.Input;
using RALNEVEX.Renderers;

using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Xaml;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage, INotifyPropertyChanged
{
    private bool _isLoginFail;
    private string _username;
    private string _password;
    private string _usernameErrorText;
    private string _passwordErrorText;

    private Color _usernameTextColor;
    private Color _passwordTextColor;

    private bool _showActivityIndicator;
    
    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChangedEvent(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Each read of the property builds a new DelegateCommand, which passes the command parameter
    /// on to OpenURL.
    /// </summary>
    public ICommand OpenURLCommand { get => new DelegateCommand(OpenURL); }
    
    
    public async void OpenURL(object url){
        // The parameter must be a string holding an absolute URI, because that is what the Uri
        // constructor is given here.
        await Launcher.TryOpenAsync(new Uri(url as string));
    }
    
    // Constructor
    public LoginPage()
    {
        InitializeComponent();

        // Meta properties
        BindingContext = this;
    }
    
    public ICommand LoginCommand { get => new DelegateCommand(TryLogin); }

    public bool IsLoginFail
    {
        get { return _isLoginFail; }
        set
        {
            _isLoginFail = value;
            // Both error texts get the same message whether the flag is true or false; only the
            // colors below depend on it.
            UsernameErrorText = "Invalid username or password";
            PasswordErrorText = "Invalid username or password";
            // The colors read the flag back through the getter, so the field must be assigned
            // before these lines run.
            UsernameTextColor = IsLoginFail ? Colors.Red : Colors.Black;
            PasswordTextColor = IsLoginFail ? Colors.Red : Colors.Black;
            
            RaisePropertyChangedEvent("IsLoginFail");
        }
    }
    
    public string Username
    {
        get { return _username; }
        set
        {
            _username = value;
            RaisePropertyChangedEvent("Username");
        }
    }
    
    public string Password
    {
        get { return _password; }
        set
        {
            _password = value;
            RaisePropertyChangedEvent("Password");
        }
    }
    
    public string UsernameErrorText
    {
        get { return _usernameErrorText; }
        set
        {
            _usernameErrorText = value;
            RaisePropertyChangedEvent("UsernameErrorText");
        }
    }
    
    public string PasswordErrorText
    {
        get { return _passwordErrorText; }
        set
        {
            _passwordErrorText = value;
            RaisePropertyChangedEvent("PasswordErrorText");
        }
    }

    public Color UsernameTextColor
    {
        get { return _usernameTextColor; }
        set
        {
            _usernameTextColor = value;
            RaisePropertyChangedEvent("UsernameTextColor");
        }
    }
    
    public Color PasswordTextColor
    {
        get { return _passwordTextColor; }
        set
        {
            _passwordTextColor = value;
            RaisePropertyChangedEvent("PasswordTextColor");
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, including a return by back navigation, so the cursor lands in
        // the username box each time.
        usernameEntry.Focus();
        Listener.Reset();
        TitleSpan.Text = "GarvaRex Mobile Gateway";
    }

    private void usernameEntry_Completed(object sender, EventArgs e)
    {
        // Pressing return in the username box moves focus to the password box.
        passwordEntry.Focus();
    }
    
    public async void TryLogin()
    {
        ShowActivityIndicator = true;
        var success = await Security.TryLogin(Username, Password);
        // Set on both outcomes, so a successful login resets the colors to black.
        IsLoginFail = !success;
        if (success)
        {
            if (Security.CurrentUserIsPatient)
                await Navigation.PushAsync(new CapturePage());
            else
                await Navigation.PushAsync(new SelectSitePage());
        }
        
        // Cleared only after any navigation push has finished, and also after a failed login.
        ShowActivityIndicator = false;
    }
    
    public bool ShowActivityIndicator
    {
        get { return _showActivityIndicator; }
        set
        {
            _showActivityIndicator = value;
            RaisePropertyChangedEvent("ShowActivityIndicator");
        }
    }
}
