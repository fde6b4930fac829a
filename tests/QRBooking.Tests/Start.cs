using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using QRBooking.Host;

namespace QRBooking.Tests;

/// <summary>Helpers: the app on the stand-in host with given preferences, and what a page shows.</summary>
static class Start
{
    public static string NewDataFolder(Dictionary<string, string> preferences)
    {
        string folder = Path.Combine(Path.GetTempPath(), "qrbooking-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "preferences.json"), JsonSerializer.Serialize(preferences));
        return folder;
    }

    public static App App(Dictionary<string, string> preferences) => Program.Start(NewDataFolder(preferences));

    public static List<string> ShownButtons(Page page) =>
        page.GetVisualTreeDescendants().OfType<Button>().Where(Program.IsShown).Select(b => b.Text).ToList();

    public static T Shown<T>(App app) where T : Page
    {
        WaitFor(() => Program.Shown(app) is T);
        return (T)Program.Shown(app);
    }

    public static void Click(Page page, string name) => ((IButtonController)page.FindByName<Button>(name)).SendClicked();

    /// <summary>The camera of the QR reader shown sees a QR code of text.</summary>
    public static void Scan(App app, string text)
    {
        var matrix = new ZXing.BarcodeWriterGeneric { Format = ZXing.BarcodeFormat.QR_CODE, Options = { Width = 200, Height = 200 } }.Encode(text);
        var grey = new byte[matrix.Width * matrix.Height];
        for (int y = 0; y < matrix.Height; y++)
            for (int x = 0; x < matrix.Width; x++)
                grey[y * matrix.Width + x] = matrix[x, y] ? (byte)0 : (byte)255;
        Shown<QRBooking.Views.QRReader>(app).FindByName<Camera.MAUI.CameraView>("barcodeView").ShowImage(grey, matrix.Width, matrix.Height);
    }

    /// <summary>Runs job as on a device set to culture, such as th-TH with its Buddhist calendar.</summary>
    public static void InCulture(string culture, Action job)
    {
        CultureInfo saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            job();
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int n = 0; n < 500 && !condition(); n++)
            Thread.Sleep(20);
        Xunit.Assert.True(condition(), "timed out");
    }
}

/// <summary>The GPS and registration service stand-in on a free port of this machine.</summary>
public sealed class Server : IDisposable
{
    readonly WebApplication server = GPSService.Program.Create("--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning");

    public Server() => server.StartAsync().Wait();

    public string Url => server.Urls.First();

    /// <summary>As the app's IPAddress setting holds it.</summary>
    public string Address => new Uri(Url).Authority;

    /// <summary>Runs a query on the stand-in's database through the protocol, as GetSQLData.</summary>
    public List<string[]> Ask(string sql)
    {
        using var http = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["TID"] = "0", ["szSQL"] = GPSService.Program.Encrypt(sql) });
        string body = http.PostAsync(Url + "/GPSService/Service1.asmx/GetSQLDataIncludeProject", form).Result.Content.ReadAsStringAsync().Result;
        return GPSService.Program.Decrypt(body.Split(";;;")[1]).Split(";;;", StringSplitOptions.RemoveEmptyEntries).Select(r => r.Split(":::")).ToList();
    }

    public void Dispose() => server.StopAsync().Wait();
}
