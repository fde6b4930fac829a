/*
 * Drives the app's pages end to end against a test server. Each test starts the app with
 * preferences, presses buttons and fills controls on the pages shown, then either waits for home's
 * message or reads the Clockings table back through the server. Clockings selects rows by their
 * notes text, so each test uses its own notes to find only its own rows. One Server instance is
 * shared by all tests in the class (IClassFixture). Tests that need a failing server point
 * IPAddress at port 1 on the loopback address instead.
 */
using System.Reflection;
using Camera.MAUI;
using QRBooking.Views;
using Xunit;

namespace QRBooking.Tests;

public class ClockingTests : IClassFixture<Server>
{
    readonly Server server;

    public ClockingTests(Server server) => this.server = server;

    App StartApp(Dictionary<string, string> preferences)
    {
        // The dictionary is changed in place so that every app in these tests talks to the
        // fixture's address.
        preferences["IPAddress"] = server.Address;
        return Start.App(preferences);
    }

    static string Message(home hm) => hm.FindByName<Label>("lblMessage").Text;

    List<string[]> Clockings(string notes) =>
        server.Ask("select c.Dirn, c.ClockTime, r.CAREROOMSNAME, c.Notes, c.Task, c.WorkArea, c.Unit from Clockings as c, TEMPLATE_1005 as r where c.SiteID=r.DOC_ID and c.Notes='" + notes + "'");

    [Fact]
    public void ClockInByQRCode()
    {
        // Method 1 shows only the QR buttons, and FrontBack 1 picks the second camera, which is
        // checked below.
        App app = StartApp(new() { ["Unit"] = "1001", ["UnitID"] = "7", ["Method"] = "1", ["FrontBack"] = "1" });
        home hm = Start.Shown<home>(app);
        Start.Click(hm, "btnClockIn");
        Start.Shown<DisplayMessage>(app).FindByName<Editor>("tbComment").Text = "qr test";
        Start.Click(Start.Shown<DisplayMessage>(app), "btnLogin");

        QRReader reader = Start.Shown<QRReader>(app);
        CameraView camera = reader.FindByName<CameraView>("barcodeView");
        // Cameras[1] is the front camera, matching FrontBack 1.
        Assert.Same(camera.Cameras[1], camera.Camera);
        ((IButtonController)reader.FindByName<Button>("Torch")).SendPressed();
        // One press turns the torch on and changes the button to offer turning it off.
        Assert.Equal(("Torch Off", true), (reader.FindByName<Button>("Torch").Text, camera.TorchEnabled));
        // The scanned code must resolve to Hill Court for the wait below to end.
        Start.Scan(app, "QR-HILL-01");

        Start.WaitFor(() => Message(hm) == "Clocked In at Hill Court");
        // After the scan, navigation is back at this same home page, not a new one.
        Assert.Same(hm, Start.Shown<home>(app));
        string[] stored = Assert.Single(Clockings("qr test"));
        // The UnitID preference 7 reaches the server as nUnit and is stored as the unit.
        Assert.Equal(("In", "Hill Court", "7"), (stored[0], stored[2], stored[6]));

        Start.Click(hm, "btnClockings");
        Start.Click(Start.Shown<clockings>(app), "btnSearch");
        clockreport report = Start.Shown<clockreport>(app);
        // The new visit also appears in the report, found by its site name.
        Start.WaitFor(() => report.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == "Hill Court"));
    }

    [Fact]
    public void CancelOnTheQRReaderSendsNothing()
    {
        // Method 2 shows both pairs of buttons; with no FrontBack preference the back camera,
        // Cameras[0], is used, as checked below.
        App app = StartApp(new() { ["Unit"] = "1001", ["Method"] = "2" });
        home hm = Start.Shown<home>(app);
        Start.Click(hm, "btnClockOut");
        Start.Shown<DisplayMessage>(app).FindByName<Editor>("tbComment").Text = "cancelled scan";
        Start.Click(Start.Shown<DisplayMessage>(app), "btnLogin");
        QRReader reader = Start.Shown<QRReader>(app);
        Assert.Same(reader.FindByName<CameraView>("barcodeView").Cameras[0], reader.FindByName<CameraView>("barcodeView").Camera);

        ((IButtonController)reader.FindByName<Button>("Cancel")).SendPressed();

        Start.Shown<home>(app);
        // A cancel sends nothing, so there is no message to wait for; the fixed pause gives any
        // stray send time to land before the table is checked.
        Thread.Sleep(300);
        Assert.Empty(Clockings("cancelled scan"));
    }

    [Fact]
    public void ManualClockingUsesTheStaffsSitesAndTheTimeChosen()
    {
        // SiteList is a cached list in the "ID:::name:::QR;;;" row form, which the manual page
        // shows before any server call.
        App app = StartApp(new() { ["Unit"] = "1002", ["Method"] = "0", ["ClockNotes"] = "1", ["SiteList"] = "9:::Stale Site:::X;;;" });
        home hm = Start.Shown<home>(app);
        // Method 0 hides the QR "Clock In" button.
        Assert.DoesNotContain("Clock In", Start.ShownButtons(hm));
        Start.Click(hm, "btnManualIn");
        manual page = Start.Shown<manual>(app);
        Picker sites = page.FindByName<Picker>("cbClients");
        Assert.Equal(new[] { "<Select Site>", "Stale Site" }, sites.Items);

        // btnSites reloads the sites from the server; the stale entry is replaced and the SiteList
        // preference is rewritten.
        Start.Click(page, "btnSites");

        Start.WaitFor(() => sites.Items.Count == 3);
        Assert.Equal(new[] { "<Select Site>", "Reception - Riverside House", "Yard - Station Yard" }, sites.Items);
        Assert.Equal("1:::Reception - Riverside House:::QR-RIVERSIDE-01;;;3:::Yard - Station Yard:::QR-STATION-01;;;", Preferences.Default.Get("SiteList", ""));
        // Index 0 is the placeholder, so index 2 picks Yard - Station Yard.
        sites.SelectedIndex = 2;
        page.FindByName<DatePicker>("DateOccurred").Date = new DateTime(2026, 3, 2);
        page.FindByName<TimePicker>("TimeOccurred").Time = new TimeSpan(7, 45, 0);
        page.FindByName<Editor>("tbComment").Text = "manual test";
        Start.Click(page, "btnLogin");

        Start.WaitFor(() => Message(hm) == "Clocked In at Station Yard");
        string[] stored = Assert.Single(Clockings("manual test"));
        // The chosen date and time reach the server, not the time of sending.
        Assert.Equal(("In", "2026-03-02 07:45:00", "Station Yard"), (stored[0], stored[1], stored[2]));
    }

    [Fact]
    public void ManualSitesAreAllRoomsForStaffWithNoLinks()
    {
        App app = StartApp(new() { ["Unit"] = "1001", ["Method"] = "0" });
        Start.Click(Start.Shown<home>(app), "btnManualIn");
        Picker sites = Start.Shown<manual>(app).FindByName<Picker>("cbClients");

        // Four items are the placeholder plus three rooms; the check below shows one room is still
        // left out.
        Start.WaitFor(() => sites.Items.Count == 4);
        Assert.DoesNotContain("Store - Old Depot", sites.Items);
    }

    [Fact]
    public void TaskAndWorkAreaChosenReachTheServer()
    {
        // Product Build sends both booking buttons through taskselect first.
        App app = StartApp(new() { ["Unit"] = "1001", ["Method"] = "0", ["Product"] = "Build", ["ClockNotes"] = "1" });
        home hm = Start.Shown<home>(app);
        Start.Click(hm, "btnManualOut");
        taskselect select = Start.Shown<taskselect>(app);
        Picker tasks = select.FindByName<Picker>("cbTasks"), areas = select.FindByName<Picker>("cbWorkAreas");
        // The tasks list is checked only after the work areas have arrived.
        Start.WaitFor(() => areas.Items.Count == 3);
        Assert.Equal(new[] { "<Select Task>", "Bricklaying", "Groundworks", "Roofing" }, tasks.Items);

        // OK with no task chosen keeps taskselect on screen.
        Start.Click(select, "btnOK");
        Assert.Same(select, Start.Shown<taskselect>(app));

        // Index 3 is Roofing; the stored Task and WorkArea below are 3 and 2.
        tasks.SelectedIndex = 3;
        areas.SelectedIndex = 2;
        Start.Click(select, "btnOK");
        manual page = Start.Shown<manual>(app);
        Picker sites = page.FindByName<Picker>("cbClients");
        Start.WaitFor(() => sites.Items.Count == 4);
        sites.SelectedIndex = 1;
        page.FindByName<Editor>("tbComment").Text = "task test";
        Start.Click(page, "btnLogin");

        Start.WaitFor(() => Message(hm) == "Clocked Out at Hill Court");
        string[] stored = Assert.Single(Clockings("task test"));
        // stored[4] and stored[5] are Task and WorkArea, which home sends from m_nTask and
        // m_nWorkArea.
        Assert.Equal(("Out", "3", "2"), (stored[0], stored[4], stored[5]));
    }

    [Fact]
    public void CancelOnTheTaskChoiceDropsTheBooking()
    {
        // The unreachable address makes the task lists fail to load, and the resulting dialog is
        // recorded in Dialogs.
        App app = Start.App(new() { ["IPAddress"] = "127.0.0.1:1", ["Unit"] = "1001", ["Method"] = "1", ["Product"] = "Build" });
        home hm = Start.Shown<home>(app);
        Start.Click(hm, "btnClockIn");
        taskselect select = Start.Shown<taskselect>(app);
        Start.WaitFor(() => QRBooking.Host.Program.Dialogs.Contains("Communications Problem: Server not found"));

        Start.Click(select, "btnOK");
        // Dialogs records every alert shown, so the rejected OK can be checked with no one to
        // close it.
        Assert.Contains("Site: Please select a task or cancel booking", QRBooking.Host.Program.Dialogs);
        Start.Click(select, "btnBack");

        Start.Shown<home>(app);
        // This is the text home.Cancelled sets.
        Assert.Equal("Booking cancelled", Message(hm));
    }

    [Theory]
    [InlineData(true, "Ok to proceed.")]
    [InlineData(false, "Do not proceed & contact project manager.")]
    public void TaldeVelAsksAboutTheRAMS(bool read, string notes)
    {
        // With the name TaldeVel, DisplayMessage shows the RAMS checkbox, and the notes sent
        // depend on whether it is ticked.
        App app = StartApp(new() { ["Unit"] = "1001", ["Method"] = "1", ["Name"] = "TaldeVel", ["ClockNotes"] = "1" });
        home hm = Start.Shown<home>(app);
        Start.Click(hm, "btnClockIn");
        DisplayMessage message = Start.Shown<DisplayMessage>(app);
        CheckBox rams = message.FindByName<CheckBox>("cbRAMS");
        Assert.True(rams.IsVisible);
        rams.IsChecked = read;
        // Rows with the same notes may already be on the shared server, so the test counts new
        // rows rather than expecting exactly one.
        int before = Clockings(notes).Count;
        Start.Click(message, "btnLogin");
        Start.Scan(app, "QR-RIVERSIDE-01");

        Start.WaitFor(() => Clockings(notes).Count == before + 1);
    }

    [Fact]
    public void JallenexAsksAboutTheJourneyOnClockOut()
    {
        // With the name Jallenex, clock-out asks for the vehicle, the mileage and the expenses.
        App app = StartApp(new() { ["Unit"] = "1001", ["Method"] = "1", ["Name"] = "Jallenex" });
        home hm = Start.Shown<home>(app);
        Start.Click(hm, "btnClockOut");
        DisplayMessage message = Start.Shown<DisplayMessage>(app);
        Picker vehicle = message.FindByName<Picker>("cbCompanyVehicle");
        Assert.True(vehicle.IsVisible && message.FindByName<Editor>("tbMilesDriven").IsVisible);
        vehicle.SelectedIndex = 1;
        // Index 1 hides the mileage box; index 0, a personal vehicle, shows it again.
        Assert.False(message.FindByName<Editor>("tbMilesDriven").IsVisible);
        vehicle.SelectedIndex = 0;
        message.FindByName<Editor>("tbMilesDriven").Text = "12";
        message.FindByName<Editor>("tbExpenses").Text = "Parking";
        Start.Click(message, "btnLogin");
        Start.Scan(app, "QR-STATION-01");

        // The answers are joined into one notes text, each line ending in CRLF, and that text is
        // matched exactly.
        Start.WaitFor(() => Clockings("Personal Vehicle\r\nMileage: 12\r\nExpenses: Parking\r\n").Count == 1);
    }

    [Fact]
    public void AnOfflineClockingIsSentAtTheNextActivation()
    {
        // The site comes from the cached SiteList, since the unreachable address cannot supply
        // one.
        App app = Start.App(new() { ["IPAddress"] = "127.0.0.1:1", ["Unit"] = "1001", ["Method"] = "0", ["ClockNotes"] = "1", ["SiteList"] = "1:::Reception - Riverside House:::QR-RIVERSIDE-01;;;" });
        home hm = Start.Shown<home>(app);
        Start.Click(hm, "btnManualIn");
        manual page = Start.Shown<manual>(app);
        page.FindByName<Picker>("cbClients").SelectedIndex = 1;
        page.FindByName<DatePicker>("DateOccurred").Date = new DateTime(2026, 1, 5);
        page.FindByName<TimePicker>("TimeOccurred").Time = new TimeSpan(6, 30, 0);
        page.FindByName<Editor>("tbComment").Text = "offline test";
        Start.Click(page, "btnLogin");
        // The failed send must be in both App.fds and the FailData preference before the test goes
        // on.
        Start.WaitFor(() => App.fds.Count == 1 && Preferences.Default.Get("FailData", "") != "");
        // The stored failure starts with the same AndroidClocking query that Send built, with the
        // Unit preference as nID.
        Assert.StartsWith("AndroidClocking?nID=1001&", Preferences.Default.Get("FailData", ""));

        // The server address is switched on the running app, and a Deactivated then Activated pair
        // plays the user leaving and coming back.
        app.m_szServer = server.Address;
        ((IWindow)app.Windows[0]).Deactivated();
        ((IWindow)app.Windows[0]).Activated();

        Start.WaitFor(() => Clockings("offline test").Count == 1);
        // The resent clocking keeps the chosen date and time, not the time of the resend.
        Assert.Equal("2026-01-05 06:30:00", Clockings("offline test")[0][1]);
        // Both the queue and its saved copy must be emptied; the default "x" makes an unset
        // preference fail the check.
        Start.WaitFor(() => App.fds.Count == 0 && Preferences.Default.Get("FailData", "x") == "");
    }

    [Fact]
    public void MyClockingsKeepsTheDatesInOrderAndReportsTheVisits()
    {
        App app = StartApp(new() { ["Unit"] = "1002" });
        home hm = Start.Shown<home>(app);
        // Books a visit yesterday from 08:30 to 16:30 with empty notes: an In followed by the next
        // Out.
        foreach ((string button, int hour) in new[] { ("btnManualIn", 8), ("btnManualOut", 16) })
        {
            Start.Click(hm, button);
            manual page = Start.Shown<manual>(app);
            Start.WaitFor(() => page.FindByName<Picker>("cbClients").Items.Count == 3);
            page.FindByName<Picker>("cbClients").SelectedIndex = 1;
            page.FindByName<DatePicker>("DateOccurred").Date = DateTime.Today.AddDays(-1);
            page.FindByName<TimePicker>("TimeOccurred").Time = new TimeSpan(hour, 30, 0);
            Start.Click(page, "btnLogin");
            // Each booking waits for its reply, so the In is stored before the Out.
            Start.WaitFor(() => (Message(hm) ?? "").StartsWith(button == "btnManualIn" ? "Clocked In" : "Clocked Out"));
        }

        Start.Click(hm, "btnClockings");
        clockings dates = Start.Shown<clockings>(app);
        DatePicker from = dates.FindByName<DatePicker>("DateFrom"), to = dates.FindByName<DatePicker>("DateTo");
        // The search opens on the last seven days, today included.
        Assert.Equal((DateTime.Today.AddDays(-6), DateTime.Today), (from.Date, to.Date));
        to.Date = DateTime.Today.AddDays(-10);
        // Moving To before From pulls From back to it, and moving From after To pushes To forward,
        // so the range never runs backwards.
        Assert.Equal(DateTime.Today.AddDays(-10), from.Date);
        from.Date = DateTime.Today.AddDays(-1);
        Assert.Equal(DateTime.Today.AddDays(-1), to.Date);
        Start.Click(dates, "btnSearch");

        clockreport report = Start.Shown<clockreport>(app);
        Start.WaitFor(() => report.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == "Total"));
        List<string> cells = report.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList();
        // Skip(2) passes over the page's first two labels; the rest are the header cells, one
        // visit row of 8.00 hours (08:30 to 16:30) and the total row.
        Assert.Equal(new[] { "Date", "Site", "In", "Out", "Hours", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "Riverside House", "08:30", "16:30", "8.00", "Total", "", "", "", "8.00" }, cells.Skip(2));
        // IDs is private and is read by reflection; it must equal the lowest ID among this staff
        // member's clockings with empty notes, which is the In.
        string ids = (string)typeof(clockreport).GetField("IDs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(report);
        Assert.Equal(server.Ask("select min(c.ID) from Clockings as c, TEMPLATE_1006 as s where c.StaffID=s.DOC_ID and s.CARERSOnlineID='1002' and c.Notes=''")[0][0], ids);

        Start.Click(report, "btnBack");
        // th-TH uses the Thai Buddhist calendar, so any date formatted in the current culture
        // would carry a different year; the report must still find the visit.
        Start.InCulture("th-TH", () =>
        {
            Start.Click(Start.Shown<clockings>(app), "btnSearch");
            clockreport thai = Start.Shown<clockreport>(app);
            Start.WaitFor(() => thai.GetVisualTreeDescendants().OfType<Label>().Any(l => l.Text == "Riverside House"));
        });
    }
}
