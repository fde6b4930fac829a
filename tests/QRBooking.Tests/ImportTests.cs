/*
 * Drives the customer import flow through the real pages: a PIN on home opens the import page, a
 * customer ID is submitted, and the settings that come back from the shared Server fixture must
 * reach the App fields, the home and about labels, and Preferences. The first test submits by
 * pressing Enter in the ID box and the second by pressing btnSave. The second test checks that an
 * unknown ID changes nothing.
 */
using QRBooking.Views;
using Xunit;

namespace QRBooking.Tests;

public class ImportTests : IClassFixture<Server>
{
    readonly Server server;

    public ImportTests(Server server) => this.server = server;

    /// <summary>
    /// The whole body runs under the th-TH culture, so the stored numbers and strings below must
    /// come out the same as they would under any other culture.
    /// </summary>
    [Fact]
    public void ImportAppliesAndStoresTheCustomersSettings() => Start.InCulture("th-TH", () =>
    {
        App app = Start.App(new() { ["IPAddress"] = server.Address, ["Registration"] = server.Url });
        home hm = Start.Shown<home>(app);
        // This App is started with no PIN preference, and the test relies on 0000 unlocking the
        // import button in that case.
        hm.FindByName<Entry>("tbPIN").Text = "0000";
        Start.Click(hm, "btnImport");
        import page = Start.Shown<import>(app);

        // The ID is padded with spaces and is still expected to be found, so the page must trim it
        // before the lookup.
        page.FindByName<Entry>("tbID").Text = " TV100 ";
        ((IEntryController)page.FindByName<Entry>("tbID")).SendCompleted();

        // Getting home back confirms that the import page closed after the ID was submitted.
        Start.Shown<home>(app);
        Assert.Equal("TaldeVel", hm.FindByName<Label>("lblCompany").Text);
        Assert.Equal("Welcome to site", hm.FindByName<Label>("lblFrontText").Text);
        // The imported company name must also reach the about page, reached through the static
        // AboutPage.ap.
        Assert.Equal("TaldeVel", AboutPage.ap.FindByName<Label>("lblCompany").Text);
        Assert.Equal(("127.0.0.1:5080", 7, 120, 2, "4321", "Build", 1), (app.m_szServer, app.m_nProject, app.m_nTimeOut, app.m_nMethod, app.m_szPIN, app.m_szProduct, app.m_nClockNotes));
        Assert.Equal(("#336699", "#FFFFFF", "#008000", "#800000", "taldevel.png", "site.png", "0"), (app.m_szColour, app.m_szTextColour, app.m_szincolour, app.m_szoutcolour, app.m_szImage, app.m_szfrontimage, app.m_szFrontBack));
        // Every setting is stored as a string, numeric ones included, for example Project as "7"
        // and TimeOut as "120".
        foreach ((string key, string value) in new[] { ("IPAddress", "127.0.0.1:5080"), ("Project", "7"), ("TimeOut", "120"), ("Method", "2"), ("Name", "TaldeVel"), ("Colour", "#336699"), ("Image", "taldevel.png"),
            ("FrontImage", "site.png"), ("PIN", "4321"), ("InColour", "#008000"), ("OutColour", "#800000"), ("FrontText", "Welcome to site"), ("TextColour", "#FFFFFF"), ("ClockNotes", "1"), ("FrontBack", "0"), ("Product", "Build") })
        {
            Assert.Equal(value, Preferences.Default.Get(key, ""));
        }
    });

    [Fact]
    public void AnUnknownCustomerLeavesTheSettingsAsTheyWere()
    {
        // Name and PIN are set beforehand, so there are known values to compare after the lookup
        // fails.
        App app = Start.App(new() { ["IPAddress"] = server.Address, ["Registration"] = server.Url, ["Name"] = "Kept Ltd", ["PIN"] = "1234" });
        home hm = Start.Shown<home>(app);
        hm.FindByName<Entry>("tbPIN").Text = "1234";
        Start.Click(hm, "btnImport");
        import page = Start.Shown<import>(app);

        page.FindByName<Entry>("tbID").Text = "NOPE";
        Start.Click(page, "btnSave");

        Start.Shown<home>(app);
        // Server, name and PIN all keep their starting values, and so does the stored Name below.
        Assert.Equal(("Kept Ltd", server.Address, "1234"), (app.m_szName, app.m_szServer, app.m_szPIN));
        Assert.Equal("Kept Ltd", Preferences.Default.Get("Name", ""));
    }
}
