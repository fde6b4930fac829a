/*
 * Checks what Program.Start shows from a data folder. Home must take its company name and its
 * button set from the stored preferences. On a first start, legacy values saved in an
 * isolated-storage file named PropertyStore.forms, written as a DataContract dictionary in binary
 * XML, must be copied into Preferences. Parallel runs are disabled for the whole assembly, since
 * tests share Preferences and static members such as App.mp and Program.Dialogs.
 */
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Xml;
using QRBooking.Host;
using QRBooking.Views;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QRBooking.Tests;

public class StartTests
{
    [Fact]
    public void HomeShowsWhatTheStoredPreferencesSay()
    {
        string data = Start.NewDataFolder(new Dictionary<string, string> { ["IPAddress"] = "127.0.0.1:9", ["Name"] = "Acme Cleaning", ["Method"] = "1" });

        App app = Program.Start(data);

        Page page = Program.Shown(app);
        Assert.IsType<home>(page);
        Assert.Equal("Acme Cleaning", page.FindByName<Label>("lblCompany").Text);
        List<string> buttons = Start.ShownButtons(page);
        // With Method "1", home shows Clock Out and hides Manual In.
        Assert.Contains("Clock Out", buttons);
        Assert.DoesNotContain("Manual In", buttons);
    }

    [Fact]
    public void FirstStartCopiesTheLegacyPropertiesIntoPreferences()
    {
        var legacy = new Dictionary<string, object> { ["IPAddress"] = "10.1.2.3", ["Name"] = "Old Name Ltd", ["Method"] = "0", ["Unit"] = "42" };
        using IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
        using (IsolatedStorageFileStream stream = store.OpenFile("PropertyStore.forms", FileMode.Create))
        using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
        {
            // The legacy store is written in the same binary XML dictionary format that the
            // start-up copy reads.
            new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(writer, legacy);
        }
        try
        {
            // The data folder is empty, so every value checked below can only come from the legacy
            // store.
            App app = Program.Start(Start.NewDataFolder(new Dictionary<string, string>()));

            Assert.Equal("10.1.2.3", Preferences.Default.Get("IPAddress", ""));
            Assert.Equal("42", Preferences.Default.Get("Unit", ""));
            Assert.Equal("Old Name Ltd", app.m_szName);
            List<string> buttons = Start.ShownButtons(Program.Shown(app));
            // The legacy Method "0" gives the manual button set.
            Assert.Contains("Manual Out", buttons);
            Assert.DoesNotContain("Clock In", buttons);
        }
        finally
        {
            // The legacy file is deleted even if an assert fails, so no later start copies it
            // again.
            store.DeleteFile("PropertyStore.forms");
        }
    }
}
