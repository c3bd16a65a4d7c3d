/*
 * Loads the current user's patients for the current site, shows them in a bindable list and lets
 * the user pick one before moving on to CapturePage. The page is its own binding context, so every
 * property raises PropertyChanged to refresh the XAML. OnAppearing resets Listener and reloads the
 * list each time the page is shown. The IsSortedByLastName flag drives both the sort button
 * colours and whether each sort command does any work.
 */
using RALNEVEX.RestAPI;
using System.ComponentModel;
using static RALNEVEX.RestAPI.CRACResponse.PatientsResponse;

namespace RALNEVEX.GarvaRex;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class SelectPatientPage : ContentPage, INotifyPropertyChanged
{

    private bool _showActivityIndicator = false;
    private System.Collections.ObjectModel.ObservableCollection<PatientListViewInfo> _Patients = null;

    /// <summary>
    /// The active sort gets the "Secondary" resource colour and the other button gets "Primary";
    /// each colour setter raises its own change notification.
    /// </summary>
    public bool IsSortedByLastName
    {
        get { return _isSortedByLastName; }
        set
        {
            _isSortedByLastName = value;
            if (_isSortedByLastName)
            {
                SortByLastnameBGColor = (Color)Application.Current.Resources["Secondary"];
                SortByVisibleIdBGColor = (Color)Application.Current.Resources["Primary"];
            }
            else
            {
                SortByLastnameBGColor = (Color)Application.Current.Resources["Primary"];
                SortByVisibleIdBGColor = (Color)Application.Current.Resources["Secondary"];
            }
            RaisePropertyChangedEvent();
        }
    }
    private bool _isSortedByLastName = false;

    public Color SortByLastnameBGColor
    {
        get { return _sortByLastnameBGColor; }
        set { _sortByLastnameBGColor = value; RaisePropertyChangedEvent(); }
    }
    private Color _sortByLastnameBGColor;

    public Color SortByVisibleIdBGColor
    {
        get { return _sortByVisibleIdBGColor; }
        set { _sortByVisibleIdBGColor = value; RaisePropertyChangedEvent(); }
    }

    private Color _sortByVisibleIdBGColor;




    /// <summary>
    /// Binding to this lets the XAML read Patients, ShowActivityIndicator and the sort properties
    /// directly from the page.
    /// </summary>
    public SelectPatientPage()
    {
        InitializeComponent();
        BindingContext = this;
    }

    /// <summary>
    /// Because this runs on every appearance, coming back from CapturePage fetches the list from
    /// the server again.
    /// </summary>
    protected override void OnAppearing()
    {
        Listener.Reset();
        GetPatients();
        base.OnAppearing();
    }

    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    protected void RaisePropertyChangedEvent([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion





    public bool ShowActivityIndicator
    {
        get { return _showActivityIndicator; }

        set
        {
            _showActivityIndicator = value;
            RaisePropertyChangedEvent("ShowActivityIndicator");
        }
    }


    public class PatientListViewInfo
    {
        public int PatientId { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string VisibleId { get; set; }

        /// <summary>
        /// For example, "Smith" and "Ann" give "Smith, Ann", while an empty first name gives just
        /// "Smith".
        /// </summary>
        public string LastAndFirstname { get; set; }

        public PatientListViewInfo(PatientResponse patientResponse)
        {
            this.PatientId = patientResponse.PatientID;
            this.Firstname = patientResponse.FirstName;
            this.Lastname = patientResponse.LastName;
            this.VisibleId = patientResponse.VisibleID;
            this.LastAndFirstname = $"{patientResponse.LastName}{(string.IsNullOrEmpty(patientResponse.FirstName) ? "" : ", " + patientResponse.FirstName)}";
        }
    }


    public System.Collections.ObjectModel.ObservableCollection<PatientListViewInfo> Patients
    {
        get
        {
            if (_Patients == null)
                _Patients = new System.Collections.ObjectModel.ObservableCollection<PatientListViewInfo>();
            return _Patients;
        }
        set
        {
            _Patients = value;
            RaisePropertyChangedEvent("Patients");
        }
    }


    /// <summary>
    /// Assigning a fresh collection raises a Patients change, so the list is empty while the
    /// request is awaited. If the response or its Patients is null, the list stays empty, and the
    /// indicator is hidden in either case.
    /// </summary>
    public async void GetPatients()
    {
        ShowActivityIndicator = true;
        Patients = new System.Collections.ObjectModel.ObservableCollection<PatientListViewInfo>();



        var resp = await CRACMethods.PatientRequest(Security.CurrentUser, Security.CurrentSiteID);

        IsSortedByLastName = true;
        if (resp?.Patients!=null)
        {
            // The list is ordered by LastName to match the IsSortedByLastName value set just
            // above.
            var sortedPatients = resp.Patients.OrderBy(x => x.LastName).ToList();
            if (resp != null)
                foreach (var p in sortedPatients)
                    Patients.Add(new PatientListViewInfo(p));
        }
        ShowActivityIndicator = false;
    }


    /// <summary>
    /// The patient's id and names are stored in Security before CapturePage is pushed.
    /// </summary>
    private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        var obj = e.SelectedItem as PatientListViewInfo;
        Security.CurrentPatientID = obj.PatientId;
        Security.ChangeCurrentPatient(obj.Firstname, obj.Lastname, obj.VisibleId);

        await Navigation.PushAsync(new CapturePage());



    }






    /// <summary>
    /// Each read of this property creates a new DelegateCommand.
    /// </summary>
    public System.Windows.Input.ICommand SortByLastnameCommand => new DelegateCommand(SortByLastname);

    private async void SortByLastname()
    {
        // Tapping while already sorted by last name changes nothing.
        if (!IsSortedByLastName)
        {
            IsSortedByLastName = true;

            // ToList copies the ordered items first; OrderBy is lazy and reads Patients, so
            // calling Clear before copying would leave nothing to add back.
            var sorted = Patients.OrderBy(x => x.Lastname).ToList();

            Patients.Clear();
            foreach(var i in sorted)
            {
                Patients.Add(i);
            }
        }
    }
    public System.Windows.Input.ICommand SortByVisibleIdCommand => new DelegateCommand(SortByVisibleId);
    private async void SortByVisibleId()
    {
        // VisibleId is ordered as a string, so "10" sorts before "9".
        if (IsSortedByLastName)
        {
            IsSortedByLastName = false;
            var sorted = Patients.OrderBy(x => x.VisibleId).ToList();
            Patients.Clear();
            foreach(var i in sorted)
            {
                Patients.Add(i);
            }
        }
    }
}
