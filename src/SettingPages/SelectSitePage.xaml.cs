/*
 * Lists the current user's sites and records the user's choice. Each time the page appears, it
 * resets Listener and reloads the sites. It sorts them by name and fills the Sites collection that
 * the page binds to. Picking a site stores its ID and name on Security, then opens
 * SelectPatientPage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using static RALNEVEX.RestAPI.CRACResponse;
using static RALNEVEX.RestAPI.CRACResponse.SitesResponse;
using System.ComponentModel;
using System.Collections.Generic;

namespace RALNEVEX.SettingPages;

public partial class SelectSitePage : ContentPage, INotifyPropertyChanged
{
    private ObservableCollection<SiteResponse> _Sites;
    public ObservableCollection<SiteResponse> Sites
    {
        get
        {
            // Created on first read, so bindings see an empty list rather than null before
            // GetSites runs.
            if (_Sites == null)
            {
                _Sites = new ObservableCollection<SiteResponse>();
            }
            return _Sites;
        }
        // Replacing the instance raises the change so the bound list switches to the new
        // collection.
        set { _Sites = value; RaisePropertyChangedEvent("Sites"); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChangedEvent(string propertyName)
    {
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
        {
            handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    private bool _showActivityIndicator;
    public bool ShowActivityIndicator
    {
        get
        {
            return _showActivityIndicator;
        }
        set
        {
            _showActivityIndicator = value;
            RaisePropertyChangedEvent("ShowActivityIndicator");
        }
    }

    public SelectSitePage()
	{
		InitializeComponent();
		// The page is its own binding source, so Sites and ShowActivityIndicator drive the XAML.
		this.BindingContext = this;
	}
    protected override void OnAppearing()
    {
        base.OnAppearing();
        Listener.Reset();
        // Sites are fetched again every time the page appears, including on return from the
        // patient page.
        GetSites();
    }
    public async void GetSites()
    {
        ShowActivityIndicator = true;
        Sites = new ObservableCollection<SiteResponse>();

        SitesResponse response = await CRACMethods.SiteRequest(Security.CurrentUser);

        // If the response or its Sites is null, the list stays empty and the indicator still turns
        // off.
        if (response?.Sites != null)
        {
            // Sorted by Name, so sites "B" and "A" are shown as A, then B.
            List<SiteResponse> orderedSites = response.Sites.OrderBy(x => x.Name).ToList();

            if (orderedSites != null)
            {
                foreach (SiteResponse site in orderedSites)
                {
                    Sites.Add(site);
                }
            }

        }

        ShowActivityIndicator = false;
    }


    async void ListView_ItemSelected(System.Object sender, SelectedItemChangedEventArgs e)
    {
        var item = e.SelectedItem as SiteResponse;
        // SelectedItem is null when the selection is cleared, so nothing happens.
        if (item == null)
        {
            return;
        }
        // Both values are kept on Security so the next page can read them.
        Security.CurrentSiteID = item.SiteID;
        Security.CurrentSitename = item.Name;
        await Navigation.PushAsync(new SelectPatientPage());
        }
}
