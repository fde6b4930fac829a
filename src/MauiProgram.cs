/*
 * Builds the MAUI app with App as its root and Camera.MAUI's camera view added.
 */
using Camera.MAUI;

namespace QRBooking;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCameraView();
        return builder.Build();
    }
}
