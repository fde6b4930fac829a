/*
 * Tests the settings and staff ID pages, both reached from home. OpenSettings enters a PIN and
 * opens the settings page, which btnBack saves and btnCancel discards. Saved values must survive a
 * second Program.Start on the same data folder, and a wrong PIN must open nothing. On the staffid
 * page an ID is bound to the device only after confirmation, and the server row is checked through
 * server.Ask. Program.PressCancel chooses the answer to the confirmation dialog, and
 * Program.Dialogs records what was shown.
 */
using QRBooking.Host;
using QRBooking.Views;
using Xunit;

namespace QRBooking.Tests;

public class SettingsTests : IClassFixture<Server>
{
    readonly Server server;

    public SettingsTests(Server server) => this.server = server;

    /// <summary>
    /// Returns the settings page, which opens only if the PIN matches the stored one.
    /// </summary>
    static settings OpenSettings(App app, string pin)
    {
        home hm = Start.Shown<home>(app);
        hm.FindByName<Entry>("tbPIN").Text = pin;
        Start.Click(hm, "btnSettings");
        return Start.Shown<settings>(app);
    }

    [Fact]
    public void SavedSettingsApplyAndAreReadBackAtANewStart()
    {
        string data = Start.NewDataFolder(new() { ["IPAddress"] = "10.0.0.9", ["PIN"] = "2468", ["Unit"] = "1001", ["Method"] = "2" });
        settings page = OpenSettings(Program.Start(data), "2468");
        // Product "1" and TimeOut "300" do not come from the data folder, so they are defaults.
        // tbUnit edits the value read back as m_szUnitID, not the Unit preference, so it shows "1"
        // while Unit is "1001".
        Assert.Equal(("10.0.0.9", "1", "300", "1", 2), (page.FindByName<Editor>("tbIP").Text, page.FindByName<Editor>("tbProduct").Text,
            page.FindByName<Editor>("tbTimeOut").Text, page.FindByName<Editor>("tbUnit").Text, page.FindByName<Picker>("cbMethod").SelectedIndex));
        page.FindByName<Editor>("tbIP").Text = server.Address;
        page.FindByName<Editor>("tbProduct").Text = "12";
        page.FindByName<Editor>("tbTimeOut").Text = "45";
        // Method 0 switches home to the manual buttons checked below.
        page.FindByName<Picker>("cbMethod").SelectedIndex = 0;
        page.FindByName<Editor>("tbPIN").Text = "1357";
        page.FindByName<Editor>("tbUnit").Text = "U9";
        Start.Click(page, "btnBack");

        // After btnBack, the home page is reached through the static App.mp rather than a local
        // App.
        List<string> buttons = Start.ShownButtons(Start.Shown<home>(App.mp));
        Assert.Contains("Manual In", buttons);
        Assert.DoesNotContain("Clock In", buttons);

        // A fresh start on the same folder must read the saved values back; Unit stays "1001"
        // because tbUnit set m_szUnitID to "U9".
        App app = Program.Start(data);
        Assert.Equal((server.Address, 12, 45, 0, "1357", "U9", "1001"), (app.m_szServer, app.m_nProject, app.m_nTimeOut, app.m_nMethod, app.m_szPIN, app.m_szUnitID, app.m_szUnit));
    }

    [Fact]
    public void BackLeavesTheSettingsAsTheyWere()
    {
        App app = Start.App(new() { ["IPAddress"] = "10.0.0.9", ["Method"] = "1" });
        settings page = OpenSettings(app, "0000");
        page.FindByName<Editor>("tbIP").Text = "10.0.0.10";
        page.FindByName<Picker>("cbMethod").SelectedIndex = 0;

        // btnCancel must discard both the edited address and the edited method, in the fields and
        // in Preferences.
        Start.Click(page, "btnCancel");

        Start.Shown<home>(app);
        Assert.Equal(("10.0.0.9", 1, "10.0.0.9"), (app.m_szServer, app.m_nMethod, Preferences.Default.Get("IPAddress", "")));
    }

    [Fact]
    public void AWrongPINOpensNothing()
    {
        App app = Start.App(new() { ["PIN"] = "2468" });
        home hm = Start.Shown<home>(app);
        hm.FindByName<Entry>("tbPIN").Text = "0000";

        // With "2468" stored, "0000" must open neither the settings page nor the import page, so
        // home stays on top.
        Start.Click(hm, "btnSettings");
        Start.Click(hm, "btnImport");

        Assert.Same(hm, Program.Shown(app));
    }

    [Fact]
    public void TheStaffIDIsLockedOnceBoundAndUnlockedOtherwise()
    {
        // The test expects unit 1003 to be locked and unit 1002 to stay editable; staffid is
        // opened once for each.
        App app = Start.App(new() { ["IPAddress"] = server.Address, ["Unit"] = "1003" });
        Start.Click(Start.Shown<home>(app), "btnStaffID");
        Entry bound = Start.Shown<staffid>(app).FindByName<Entry>("tbUnit");

        app = Start.App(new() { ["IPAddress"] = server.Address, ["Unit"] = "1002" });
        Start.Click(Start.Shown<home>(app), "btnStaffID");
        Entry free = Start.Shown<staffid>(app).FindByName<Entry>("tbUnit");

        Assert.Equal("1002", free.Text);
        // IsEnabled is set after the page appears, so it is polled rather than read once.
        Start.WaitFor(() => free.IsEnabled);
        Assert.Equal("1003", bound.Text);
        Assert.False(bound.IsEnabled);
    }

    [Fact]
    public void AStaffIDIsBoundToTheDeviceOnceConfirmed()
    {
        App app = Start.App(new() { ["IPAddress"] = server.Address });
        Start.Click(Start.Shown<home>(app), "btnStaffID");
        staffid page = Start.Shown<staffid>(app);
        // m_szUnique is static, and it is captured here so the test can tell whether confirming
        // replaces it.
        string before = App.m_szUnique;
        page.FindByName<Entry>("tbUnit").Text = "1001";
        // With cancel chosen, the warning dialog is shown but the unit, the stored Unit and the
        // unique value all stay unchanged.
        Program.PressCancel = true;

        Start.Click(page, "btnOK");

        Assert.Equal(["ID Change: Once you have set the ID, it cannot be amended"], Program.Dialogs);
        Assert.Same(page, Program.Shown(app));
        Assert.Equal(("", "", before), (app.m_szUnit, Preferences.Default.Get("Unit", ""), App.m_szUnique));

        Program.PressCancel = false;
        // Confirming this time binds the ID, returns to home and generates a new unique value.
        Start.Click(page, "btnOK");

        Start.Shown<home>(app);
        Assert.Equal(("1001", "1001"), (app.m_szUnit, Preferences.Default.Get("Unit", "")));
        Assert.NotEqual(before, App.m_szUnique);
        // The server row for 1001 must end up holding the new unique value; it is polled because
        // the write is not awaited.
        Start.WaitFor(() => server.Ask("select CARERSLastSettingID from TEMPLATE_1006 where CARERSOnlineID='1001'").FirstOrDefault()?[0] == App.m_szUnique);
    }

    [Theory]
    [InlineData("1003", "ID Change: This ID has already been used. Contact your supervisor")]
    [InlineData("9999", "ID Change: This ID does not exist on the server")]
    public void ABoundOrUnknownStaffIDIsRefused(string id, string refusal)
    {
        App app = Start.App(new() { ["IPAddress"] = server.Address, ["Unit"] = "1002" });
        Start.Click(Start.Shown<home>(app), "btnStaffID");
        staffid page = Start.Shown<staffid>(app);
        Entry unit = page.FindByName<Entry>("tbUnit");
        Start.WaitFor(() => unit.IsEnabled);
        unit.Text = id;

        Start.Click(page, "btnOK");

        // The refusal arrives asynchronously, so the recorded dialogs are polled for it.
        Start.WaitFor(() => Program.Dialogs.Contains(refusal));
        Assert.Same(page, Program.Shown(app));
        Assert.Equal(("1002", "1002"), (app.m_szUnit, Preferences.Default.Get("Unit", "")));
        // The refused attempt must leave the server value of the bound ID 1003 as it was.
        Assert.Equal("638712345678901234", server.Ask("select CARERSLastSettingID from TEMPLATE_1006 where CARERSOnlineID='1003'")[0][0]);
    }
}
