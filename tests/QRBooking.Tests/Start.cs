using System.Text.Json;
using QRBooking.Host;

namespace QRBooking.Tests;

/// <summary>Helpers: a data folder of the host's with given preferences, and what a page shows.</summary>
static class Start
{
    public static string NewDataFolder(Dictionary<string, string> preferences)
    {
        string folder = Path.Combine(Path.GetTempPath(), "qrbooking-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "preferences.json"), JsonSerializer.Serialize(preferences));
        return folder;
    }

    public static List<string> ShownButtons(Page page) =>
        page.GetVisualTreeDescendants().OfType<Button>().Where(Program.IsShown).Select(b => b.Text).ToList();
}
