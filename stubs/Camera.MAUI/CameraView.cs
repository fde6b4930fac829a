// Stand-in for the Camera.MAUI package (not served here): the camera device and the view that
// shows it. It lists two cameras (back, front), raises CamerasLoaded once the view is on a
// window, and ShowImage stands for the camera seeing an image; the decoding is ZXing.Net's.
using Camera.MAUI.ZXingHelper;

namespace Camera.MAUI
{
    public enum BarcodeFormat { QR_CODE }

    public class BarcodeDecodeOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
    }

    public class CameraInfo
    {
        public string Name { get; set; }
    }

    public class CameraView : View
    {
        bool started;

        public ZXing.ZXingBarcodeDecoder BarCodeDecoder { get; set; }
        public BarcodeDecodeOptions BarCodeOptions { get; set; } = new BarcodeDecodeOptions();
        public bool TorchEnabled { get; set; }
        public bool BarCodeDetectionEnabled { get; set; }
        /// <summary>
        /// The list is fixed here at Back and Front; in Camera.MAUI it is filled from the device's
        /// cameras once they are found.
        /// </summary>
        public List<CameraInfo> Cameras { get; } = new List<CameraInfo> { new CameraInfo { Name = "Back" }, new CameraInfo { Name = "Front" } };
        public CameraInfo Camera { get; set; }

        public event EventHandler CamerasLoaded;
        public event BarcodeResultHandler BarcodeDetected;

        public Task StartCameraAsync()
        {
            started = true;
            return Task.CompletedTask;
        }

        public Task StopCameraAsync()
        {
            started = false;
            return Task.CompletedTask;
        }

        /// <summary>The camera sees an image of 8-bit grey pixels, row by row.</summary>
        public void ShowImage(byte[] grey, int width, int height)
        {
            if (!started || !BarCodeDetectionEnabled || BarCodeDecoder == null)
                return;
            var results = BarCodeDecoder.Decode(grey, width, height, BarCodeOptions);
            if (results.Length > 0)
                BarcodeDetected?.Invoke(this, new BarcodeEventArgs { Result = results });
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(Window) && Window != null)
                CamerasLoaded?.Invoke(this, EventArgs.Empty);
        }
    }

    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged in this stub, whereas Camera.MAUI's version registers the
        /// view's platform handlers.
        /// </summary>
        public static MauiAppBuilder UseMauiCameraView(this MauiAppBuilder builder) => builder;
    }
}

namespace Camera.MAUI.ZXingHelper
{
    public delegate void BarcodeResultHandler(object sender, BarcodeEventArgs args);

    public class BarcodeEventArgs : EventArgs
    {
        public global::ZXing.Result[] Result { get; set; }
    }
}

namespace Camera.MAUI.ZXing
{
    public class ZXingBarcodeDecoder
    {
        public global::ZXing.Result[] Decode(byte[] grey, int width, int height, BarcodeDecodeOptions options)
        {
            var reader = new global::ZXing.BarcodeReaderGeneric();
            reader.Options.PossibleFormats = options.PossibleFormats.Select(f => Enum.Parse<global::ZXing.BarcodeFormat>(f.ToString())).ToList();
            var source = new global::ZXing.RGBLuminanceSource(grey, width, height, global::ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
            return reader.DecodeMultiple(source) ?? Array.Empty<global::ZXing.Result>();
        }
    }
}
