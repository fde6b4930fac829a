/*
 * Runs the home screen's clocking flow. Each In or Out button records the direction and whether
 * the booking is manual. For the Build product the flow goes through task selection first;
 * otherwise it goes straight to a notes page, manual or QR, whose success callback either opens
 * the QR reader or sends the manual clocking. Send builds one AndroidClocking request from booking
 * state kept in fields (direction, task, work area), so Clock and TaskChosen must set them first.
 * The server's first returned field is shown in lblMessage, and a failed call is kept in App.fds
 * and saved.
 */
using System.Globalization;

namespace QRBooking.Views;

public partial class home : ContentPage
{
    public static home ip;
    /// <summary>
    /// Direction of the booking in progress, "In" or "Out"; Clock sets it, and GoOn and Send read
    /// it.
    /// </summary>
    public string m_dirn = "In";
    /// <summary>
    /// IDManual and dtManual are sent by ManualOutput as the site and the clock time; nothing in
    /// this class changes them after construction.
    /// </summary>
    public string IDManual = "0";
    public DateTime dtManual = DateTime.Now;
    bool m_bManual;
    /// <summary>
    /// m_nTask and m_nWorkArea hold the DOC_IDs passed to TaskChosen, or 0 when no task is chosen;
    /// Clock and Cancelled reset both to 0.
    /// </summary>
    int m_nTask;
    int m_nWorkArea;

    public home()
    {
        InitializeComponent();
        ip = this;
        App.ip = this;
        BrandPage();
        NavigationPage.SetHasNavigationBar(this, false);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Settings can change the clocking method while home is hidden.
        BrandPage();
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        lblFrontText.Text = App.mp.m_szfronttext;
        // An empty image setting leaves the image's current source in place.
        if (App.mp.m_szfrontimage != "")
        {
            imgFront.Source = App.mp.m_szfrontimage;
        }

        foreach (Button btn in new Button[] { btnClockIn, btnClockOut, btnManualIn, btnManualOut, btnClockings, btnStaffID, btnSettings, btnImport })
        {
            btn.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btn.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        }

        // Method 0 Geolocation, 1 QR Code, 2 Both, as in settings.
        btnClockIn.IsVisible = btnClockOut.IsVisible = App.mp.m_nMethod == 1 || App.mp.m_nMethod == 2;
        // Any other method value hides all four buttons.
        btnManualIn.IsVisible = btnManualOut.IsVisible = App.mp.m_nMethod == 0 || App.mp.m_nMethod == 2;
    }

    void ClockIn_Tapped(object sender, EventArgs e) { Clock("In", false); }
    void ClockOut_Tapped(object sender, EventArgs e) { Clock("Out", false); }
    void ManualIn_Tapped(object sender, EventArgs e) { Clock("In", true); }
    void ManualOut_Tapped(object sender, EventArgs e) { Clock("Out", true); }

    /// <summary>
    /// Task and work area are reset so that a booking never carries over the last one's choice; for
    /// Build the flow resumes only through TaskChosen.
    /// </summary>
    void Clock(string dirn, bool bManual)
    {
        m_dirn = dirn;
        m_bManual = bManual;
        m_nTask = 0;
        m_nWorkArea = 0;

        if (App.mp.m_szProduct == "Build")
        {
            Navigation.PushAsync(new taskselect(this, m_dirn));
        }
        else
        {
            GoOn();
        }
    }

    /// <summary>taskselect hands on the DOC_IDs of the task and work area chosen.</summary>
    public void TaskChosen(string szTask, string szWorkArea)
    {
        m_nTask = App.mp.Int32Parse(szTask);
        m_nWorkArea = App.mp.Int32Parse(szWorkArea);
        GoOn();
    }

    void GoOn()
    {
        // "In" gives "Clock In" with the in colour; any other direction gives the out text and
        // colour.
        string text = m_dirn == "In" ? "Clock In" : "Clock Out";
        Color colour = Color.FromArgb(m_dirn == "In" ? App.mp.m_szincolour : App.mp.m_szoutcolour);

        if (m_bManual)
        {
            // Both pages get the notes setting, the title, the colour and two callbacks: one to go
            // on and Fail to give up.
            Navigation.PushAsync(new manual(App.mp.m_nClockNotes, text, colour, ManualOutput, Fail));
        }
        else
        {
            Navigation.PushAsync(new DisplayMessage(App.mp.m_nClockNotes, text, colour, QROutput, Fail));
        }
    }

    async Task<int> QROutput(string szNotes)
    {
        // Nothing is sent here; the reader gets the notes, the front/back camera setting, the task
        // and the direction.
        await Navigation.PushAsync(new QRReader(szNotes, App.mp.m_szFrontBack, m_nTask, m_dirn));
        return 0;
    }

    async Task<int> ManualOutput(string szNotes)
    {
        // The QR text is empty, and the site and time come from IDManual and dtManual; it is sent
        // before popping back, and the reply is shown on this page's lblMessage.
        Send("", IDManual, dtManual, szNotes, m_nTask, m_dirn);
        await Navigation.PopToRootAsync();
        return 0;
    }

    Task<int> Fail(string szNotes)
    {
        Cancelled();
        return Task.FromResult(0);
    }

    public void Cancelled()
    {
        m_nTask = 0;
        m_nWorkArea = 0;
        lblMessage.Text = "Booking cancelled";
    }

    public void SendData(string szQR, string szNotes, int nTask, string szDirn)
    {
        // QR bookings send site "0" and the time of sending rather than a chosen time.
        Send(szQR, "0", DateTime.Now, szNotes, nTask, szDirn);
    }

    void Send(string szQR, string szSite, DateTime dtClock, string szNotes, int nTask, string szDirn)
    {
        // Text values are URL-escaped and the time uses the invariant culture, so 2 March 2026
        // 07:45 is always sent as "2026-03-02 07:45:00". The work area is read from the field, not
        // passed in, so SendData sends whatever m_nWorkArea holds at that moment.
        string szFunction = "AndroidClocking?nID=" + Uri.EscapeDataString(App.mp.m_szUnit)
            + "&szDirn=" + Uri.EscapeDataString(szDirn)
            + "&szQR=" + Uri.EscapeDataString(szQR ?? "")
            + "&nSite=" + Uri.EscapeDataString(szSite)
            + "&dtClock=" + Uri.EscapeDataString(dtClock.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
            + "&szNotes=" + Uri.EscapeDataString(szNotes ?? "")
            + "&nTask=" + nTask
            + "&nWorkArea=" + m_nWorkArea
            + "&nUnit=" + Uri.EscapeDataString(App.mp.m_szUnitID);
        App.mp.CallServerFunctionRetry(szFunction, false, HandleClocking, HandleClockingFail, true, null);
    }

    public bool HandleClocking(string szIn)
    {
        string[][] rows = App.mp.getReturnedRows(szIn);
        if (rows.Length > 0)
        {
            // Only the first field of the first row is shown; an empty reply leaves the earlier
            // message.
            lblMessage.Text = rows[0][0];
        }
        return true;
    }

    public bool HandleClockingFail(FailData fd)
    {
        // Kept until the next activation sends it.
        App.fds.Add(fd);
        // Saved straight after adding, so the stored copy matches App.fds.
        App.mp.SaveFailData();
        return true;
    }

    void Clockings_Tapped(object sender, EventArgs e)
    {
        Navigation.PushAsync(new clockings());
    }

    void StaffID_Tapped(object sender, EventArgs e)
    {
        Navigation.PushAsync(new staffid(this));
    }

    void Settings_Tapped(object sender, EventArgs e)
    {
        OpenWithPIN(() => new settings());
    }

    void Import_Tapped(object sender, EventArgs e)
    {
        OpenWithPIN(() => new import());
    }

    void OpenWithPIN(Func<Page> page)
    {
        // On a wrong PIN the factory is never called, so no page is built; both buttons show the
        // same "Settings" alert.
        if (tbPIN.Text == App.mp.m_szPIN)
        {
            Navigation.PushAsync(page());
        }
        else
        {
            DisplayAlertAsync("Settings", "Incorrect PIN", "Close");
        }
    }
}
