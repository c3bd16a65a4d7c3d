/*
 * Lists the current user's sites sorted by name and, when one is tapped, stores its ID and name in
 * shared Security state and opens the patient selection page. The page is its own binding context,
 * so Sites and ShowActivityIndicator raise PropertyChanged for the XAML bindings. Each time the
 * page appears, the list is fetched again.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using static RALNEVEX.RestAPI.CRACResponse;
using static RALNEVEX.RestAPI.CRACResponse.SitesResponse;

namespace RALNEVEX.GarvaRex;

public partial class SelectSitePage : ContentPage, System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Created lazily by the Sites getter, so the getter never returns null.
    /// </summary>
    private ObservableCollection<SiteResponse> _Sites;
    private bool _showActivityIndicator;

    public SelectSitePage()
    {
        InitializeComponent();
        BindingContext = this;
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills propertyName with the calling member's name, for example "Sites" when
    /// called from that setter.
    /// </summary>
    protected void RaisePropertyChangedEvent([CallerMemberName] string propertyName = "")
    {
        if (PropertyChanged != null)
        {
            PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    public ObservableCollection<SiteResponse> Sites {
        get
        {
            if (_Sites == null)
            {
                _Sites = new ObservableCollection<SiteResponse>();
            }
            return _Sites;
        }
        set
        {
            _Sites = value;
            RaisePropertyChangedEvent();
        }
    }

    public bool ShowActivityIndicator {
        get
        {
            return _showActivityIndicator;
        }
        set
        {
            _showActivityIndicator = value;
            RaisePropertyChangedEvent();
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        RALNEVEX.Listener.Reset();
        GetSites();
    }

    /// <summary>
    /// Because this is async void, callers cannot await it; the indicator stays on until the
    /// request returns.
    /// </summary>
    public async void GetSites()
    {
        ShowActivityIndicator = true;

        // Assigning a new collection notifies bindings, so the old list clears before the await;
        // the later Adds reach this instance through the getter.
        Sites = new ObservableCollection<SiteResponse>();
        SitesResponse sites = await RALNEVEX.CRACMethods.SiteRequest(RALNEVEX.Security.CurrentUser);
        // If the response or its site list is null, the list stays empty and the indicator is
        // still turned off.
        if (sites?.Sites != null)
        {
            var siteData = sites.Sites.OrderBy(x => x.Name).ToList();
            if (siteData != null)
            {
                foreach (var site in siteData)
                {
                    Sites.Add(site);
                }
            }
        }

        ShowActivityIndicator = false;
    }

    private async void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        SiteResponse site = e.SelectedItem as SiteResponse;
        // The chosen site is stored before the next page is pushed.
        RALNEVEX.Security.CurrentSiteID = site.SiteID;
        RALNEVEX.Security.CurrentSitename = site.Name;
        await Navigation.PushAsync(new SelectPatientPage());
    }
}
