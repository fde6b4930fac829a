/*
 * Lets the user choose a site, date, time and optional comment for a manual entry, then passes the
 * comment to a caller-supplied callback. The site picker is filled from a saved preference when
 * one exists; otherwise two chained server queries fetch all sites and the staff-client links for
 * the current unit. HandleReturn intersects these, saves the result and fills the picker.
 * HandleFilter must run first, because HandleReturn reads the szAllSites rows it stores.
 */
namespace QRBooking.Views;

using static System.Net.Mime.MediaTypeNames;

public partial class manual : ContentPage
{
	/// <summary>
	/// Rows from the first query as [name, InternalAreasSensor, DOC_ID].
	/// </summary>
	String[][] szAllSites;
	/// <summary>
	/// Rows from the second query as [staff id, client id]; the client id is matched against a
	/// site's DOC_ID.
	/// </summary>
	String[][] szFilter;
	List<FilteredSite> szFilteredSites = new List<FilteredSite>();

	/// <summary>
	/// Receives the comment text when Login is tapped.
	/// </summary>
	Func<String, Task<int>> m_Output;
	/// <summary>
	/// Called with an empty string when Back is tapped.
	/// </summary>
	Func<String, Task<int>> m_Fail;

	public manual(Int32 nComment, String text, Color colour, Func<String, Task<int>> Output, Func<String, Task<int>> Fail)
	{
		InitializeComponent();

        BrandPage();
        NavigationPage.SetHasNavigationBar(this, false);
		NavigationPage.SetHasBackButton(this, false);

        this.BackgroundColor = colour;
        backDisp.BackgroundColor = colour;

        lblMessage.Text = text;

        m_Output = Output;
        m_Fail = Fail;

        DateTime dt = System.DateTime.Now;
		this.DateOccurred.Date = dt;
		// Time of day since midnight, so 14:35:20 gives a span of 14:35:20.
		System.TimeSpan timer = dt - dt.Date;
		this.TimeOccurred.Time = timer;

		// The comment box appears only when nComment is exactly 1.
		if (nComment == 1)
		{
			lblComment.IsVisible = true;
			slPad.IsVisible = true;
        }

		szFilteredSites.Clear();
		if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("SiteList"))
		{
			// The saved string is written by HandleReturn in the field order ID, site, OnlineID,
			// which matches the indexes read here.
			String[][] szSavedSites = App.mp.getReturnedRows(Microsoft.Maui.Storage.Preferences.Default.Get("SiteList", ""));
			foreach (String[] x1 in szSavedSites)
			{
				FilteredSite fs1 = new FilteredSite();
				fs1.ID = x1[0];
				fs1.site = x1[1];
				fs1.OnlineID = x1[2];
				szFilteredSites.Add(fs1);
			}
			App.m_szSites = szFilteredSites;
			Sites(App.m_szSites);
		}
		else
		{
			//include sites now
			String szQuery = "select a2.InternalAreasDescription + ' - ' + a1.CAREROOMSNAME as name, a2.InternalAreasSensor, a1.DOC_ID from TEMPLATE_1005 as a1, TEMPLATE_40030 as a2 where a1.CAREROOMSFORMERRESIDENT=0 and a1.DOC_ID>0 and a1.DOC_ID=a2.InternalAreasRefID order by name";
			// With no saved list, the server is queried and the result flows to HandleFilter, then
			// HandleReturn.
			App.mp.CallServerFunctionRetry("GetSQLData?TID=1005&szSQL=" + App.Encrypt(szQuery), false, HandleFilter, HandleFail, true, null);
        }
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;

        btnLogin.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(App.mp.m_szColour);
        btnLogin.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(App.mp.m_szTextColour);

        btnBack.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Microsoft.Maui.Graphics.Color.FromArgb(App.mp.m_szTextColour);

    }

    void Back_Tapped(object sender, EventArgs e)
    {
        m_Fail("");
        this.Navigation.PopAsync();
	}

 	async void Login_Tapped(object sender, EventArgs e)
 	{
		// Stays "0" when nothing matches, such as when the "<Select Site>" placeholder is chosen.
		// Sites are matched by display name, so with duplicate names the last match wins.
		home.ip.IDManual = "0";
        foreach (FilteredSite fs1 in szFilteredSites)
        {
            if (cbClients.Items[cbClients.SelectedIndex] == fs1.site)
            {
                home.ip.IDManual = fs1.ID;
            }
        }

        // Joins the picked date with the picked hour and minute; seconds are always zero.
        home.ip.dtManual = new DateTime(DateOccurred.Date.Value.Year, DateOccurred.Date.Value.Month, DateOccurred.Date.Value.Day, TimeOccurred.Time.Value.Hours, TimeOccurred.Time.Value.Minutes, 0);

        // A null comment becomes empty, so the callback never receives null.
        if (tbComment.Text == null) tbComment.Text = "";
        await m_Output(tbComment.Text);
	}

    /// <summary>
    /// Re-runs the query chain even when a saved list exists, so the preference is overwritten with
    /// fresh data.
    /// </summary>
    private void btnSites_Clicked(object sender, EventArgs e)
    {
        String szQuery = "select a2.InternalAreasDescription + ' - ' + a1.CAREROOMSNAME as name, a2.InternalAreasSensor, a1.DOC_ID from TEMPLATE_1005 as a1, TEMPLATE_40030 as a2 where a1.CAREROOMSFORMERRESIDENT=0 and a1.DOC_ID>0 and a1.DOC_ID=a2.InternalAreasRefID order by name";
        App.mp.CallServerFunctionRetry("GetSQLData?TID=1005&szSQL=" + App.Encrypt(szQuery), false, HandleFilter, HandleFail, true, null);
    }

    /// <summary>
    /// Shared failure handler for both queries.
    /// </summary>
    public bool HandleFail(FailData fd)
    {
        DisplayAlert("Communications Problem", "Server not found", "Close");
        return true;
    }

    public bool HandleFilter(String szIn)
    {
        szAllSites = App.mp.getReturnedRows(szIn);

        // Single quotes are doubled so the unit value stays inside the SQL string literal, and a
        // null unit counts as empty.
        String szUnit = (App.mp.m_szUnit ?? "").Replace("'", "''");
        String szQuery2 = "select a1.StaffClientXRefStaffId, a1.StaffClientXRefClientId from template_60197 as a1, template_1006 as a2 where a1.StaffClientXRefStaffId=a2.DOC_ID and a2.CARERSOnlineID='" + szUnit + "'";
        App.mp.CallServerFunctionRetry("GetSQLData?TID=60197&szSQL=" + App.Encrypt(szQuery2), false, HandleReturn, HandleFail, true, null);

        return true;
    }

    public bool HandleReturn(String szIn)
    {
        szFilteredSites.Clear();
        szFilter = App.mp.getReturnedRows(szIn);
        // When the unit has no links, every site is kept. Otherwise each matching link row adds
        // one entry, so a site linked twice appears twice.
        if (szFilter.Length > 0)
        {
            foreach (String[] x1 in szAllSites)
            {
                foreach (String[] x2 in szFilter)
                {
                    if (x1[2] == x2[1])
                    {
                        FilteredSite fs1 = new FilteredSite();
                        fs1.ID = x1[2];
                        fs1.site = x1[0];
                        fs1.OnlineID = x1[1];
                        szFilteredSites.Add(fs1);
                    }
                }
            }
        }
        else
        {
            foreach (String[] x1 in szAllSites)
            {
                FilteredSite fs1 = new FilteredSite();
                fs1.ID = x1[2];
                fs1.site = x1[0];
                fs1.OnlineID = x1[1];
                szFilteredSites.Add(fs1);
            }
        }
        App.m_szSites = szFilteredSites;

        //save list of sites
        String szSites = "";
        foreach (FilteredSite fs1 in szFilteredSites)
        {
            szSites += fs1.ID + ":::";
            szSites += fs1.site + ":::";
            szSites += fs1.OnlineID + ";;;";
        }

        Microsoft.Maui.Storage.Preferences.Default.Set("SiteList", szSites);

        return Sites(szFilteredSites);
    }

    /// <summary>
    /// Rebuilds the picker with a placeholder at index 0, so sites begin at index 1. A null list
    /// leaves the picker unchanged.
    /// </summary>
    public bool Sites(List<FilteredSite> szIn)
    {
        if (szIn != null)
        {
            cbClients.Items.Clear();
            cbClients.Items.Add("<Select Site>");
            cbClients.SelectedIndex = 0;
            foreach (FilteredSite fs1 in szIn)
            {
                cbClients.Items.Add(fs1.site);
            }
        }
        return true;
    }
}
