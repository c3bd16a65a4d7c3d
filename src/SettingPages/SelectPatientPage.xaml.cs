/*
 * Loads the patients for the current user and site from the server, shows them sorted by last
 * name, and lets the user switch between last-name and visible-ID ordering. The page is its own
 * binding context. Each property setter raises PropertyChanged so the XAML refreshes.
 * IsSortedByLastName is the shared flag: both sort commands check it before re-sorting, and its
 * setter also swaps the colors of the two sort buttons. Choosing a patient stores it in Security
 * and then opens AssignDevicesPage.
 */
using static RALNEVEX.RestAPI.CRACResponse;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace RALNEVEX.SettingPages
{
    public partial class SelectPatientPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Flattens one server patient record into the fields the list rows bind to.
        /// </summary>
        public class PatientListViewInfo
        {
            public int PatientId { get; set; }
            public string Firstname { get; set; }
            public string Lastname { get; set; }
            public string VisibleId { get; set; }
            public string LastAndFirstname { get; set; }

            public PatientListViewInfo(PatientsResponse.PatientResponse patientResponse)
            {
                PatientId = patientResponse.PatientID;
                Firstname = patientResponse.FirstName;
                Lastname = patientResponse.LastName;
                VisibleId = patientResponse.VisibleID;
                // Example: LastName "Smith" with FirstName "Ann" gives "Smith, Ann". A null or
                // empty first name gives just "Smith", with no trailing comma.
                LastAndFirstname = patientResponse.LastName + (string.IsNullOrEmpty(patientResponse.FirstName) ? "" : ", " + patientResponse.FirstName);
            }
        }
        public SelectPatientPage()
        {
            InitializeComponent();
            // Bindings resolve against this page's own properties and update through its
            // PropertyChanged event.
            BindingContext = this;
        }
        protected override void OnAppearing()
        {
            // Runs every time the page appears, so returning from a later page reloads the list
            // from the server.
            Listener.Reset();
            GetPatients();
            base.OnAppearing();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChangedEvent(string propertyName)
        {
            // The handler is copied to a local first so that a subscriber leaving between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler PropertyChanged = this.PropertyChanged;
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        bool _showActivityIndicator;
        public bool ShowActivityIndicator
        {
            get { return _showActivityIndicator; }
            set
            {
                _showActivityIndicator = value;
                RaisePropertyChangedEvent("ShowActivityIndicator");
            }
        }
        ObservableCollection<PatientListViewInfo> _Patients;
        /// <summary>
        /// The getter lazily creates an empty collection, so bindings never see null before the
        /// first load.
        /// </summary>
        public ObservableCollection<PatientListViewInfo> Patients
        {
            get
            {
                if (_Patients == null)
                {
                    _Patients = new ObservableCollection<PatientListViewInfo>();
                }
                return _Patients;
            }
            set
            {
                _Patients = value;
                RaisePropertyChangedEvent("Patients");
            }
        }

        public async void GetPatients()
        {
            ShowActivityIndicator = true;
            // A fresh collection is assigned through the setter so the list view rebinds. The old
            // entries vanish while the request is pending.
            Patients = new ObservableCollection<PatientListViewInfo>();
            PatientsResponse patientsResponse = await CRACMethods.PatientRequest(Security.CurrentUser, Security.CurrentSiteID);
            // This is set before filling because the items below are ordered by last name. Setting
            // it also recolors the sort buttons.
            IsSortedByLastName = true;
            // A null response or a null Patients list leaves the list empty. The activity
            // indicator is still turned off afterwards.
            if (patientsResponse?.Patients != null)
            {
                List<PatientsResponse.PatientResponse> orderedPatients = patientsResponse.Patients.OrderBy(x => x.LastName).ToList();
                if (patientsResponse != null)
                {
                    foreach (PatientsResponse.PatientResponse Patient in orderedPatients)
                    {
                        Patients.Add(new PatientListViewInfo(Patient));
                    }
                }
            }

            ShowActivityIndicator = false;
        }

        private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            PatientListViewInfo patientSelected = e.SelectedItem as PatientListViewInfo;
            // A null selection, or an item of another type, is ignored.
            if (patientSelected == null)
            {
                return;
            }
            Security.CurrentPatientID = patientSelected.PatientId;
            Security.ChangeCurrentPatient(patientSelected.Firstname, patientSelected.Lastname, patientSelected.VisibleId);
            // The chosen patient is written to shared Security state before AssignDevicesPage is
            // pushed.
            await Navigation.PushAsync(new AssignDevicesPage());
        }





        bool _isSortedByLastName;
        public bool IsSortedByLastName
        {
            get { return _isSortedByLastName; }
            // The button colors are assigned before the notification, so both color bindings
            // already hold their new values when IsSortedByLastName changes.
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
                RaisePropertyChangedEvent("IsSortedByLastName");
            }
        }
        Color _sortByLastnameBGColor;
        public Color SortByLastnameBGColor
        {
            get { return _sortByLastnameBGColor; }
            set
            {
                _sortByLastnameBGColor = value;
                RaisePropertyChangedEvent("SortByLastnameBGColor");
            }
        }
        Color _sortByVisibleIdBGColor;
        public Color SortByVisibleIdBGColor
        {
            get { return _sortByVisibleIdBGColor; }
            set
            {
                _sortByVisibleIdBGColor = value;
                RaisePropertyChangedEvent("SortByVisibleIdBGColor");
            }
        }
        /// <summary>
        /// Each read of this property builds a new command instance.
        /// </summary>
        public ICommand SortByLastnameCommand => new DelegateCommand(SortByLastname);
        private async void SortByLastname()
        {
            // The list is re-sorted only when the mode actually changes, so pressing the already
            // active button does nothing. Items are cleared and re-added to the same collection,
            // so the bound list updates in place instead of rebinding.
            if (!IsSortedByLastName)
            {
                IsSortedByLastName = true;
                List<PatientListViewInfo> orderPatients = (from x in Patients orderby x.Lastname select x).ToList();
                Patients.Clear();
                foreach (PatientListViewInfo patient in orderPatients)
                {
                    Patients.Add(patient);
                }
            }
        }
        public ICommand SortByVisibleIdCommand => new DelegateCommand(SortByVisibleId);
        private async void SortByVisibleId()
        {
            if (IsSortedByLastName)
            {
                IsSortedByLastName = false;
                // This uses default string ordering, so a visible ID of "10" comes before "9".
                List<PatientListViewInfo> orderPatients = (from x in Patients orderby x.VisibleId select x).ToList();
                Patients.Clear();
                foreach (PatientListViewInfo patient in orderPatients)
                {
                    Patients.Add(patient);
                }
            }
        }

    }
}
