/*
 * Scans a single QR code with the device camera and passes its text to App.ip.SendData, together
 * with the notes, task number and direction given to the constructor. The constructor limits
 * decoding to QR codes and starts with the torch off. When the cameras load, one is chosen and the
 * camera is restarted. The first detection turns off the torch and detection, then leaves the page
 * and sends the data on the main thread. Cancel shuts down the same way but sends nothing.
 */
using Camera.MAUI.ZXingHelper;

namespace QRBooking.Views 
{
    public partial class QRReader : ContentPage
    {
	    string m_szNotes = "";
        string m_dirn    = "";
        /// <summary>
        /// Cleared by the first detection, so any later detection events are ignored and only one
        /// result is sent.
        /// </summary>
        bool onceOnly    = true;
        int m_nTask;
        /// <summary>
        /// "1" asks for camera index 1; any other value uses index 0.
        /// </summary>
        string m_front   = "0";
        
        public QRReader(string notes, string front, int nTask, string dirn)
	    {
		    InitializeComponent();

            m_szNotes               = notes;
            m_front                 = front;
            m_dirn                  = dirn;
            barcodeView.BarCodeDecoder = new Camera.MAUI.ZXing.ZXingBarcodeDecoder();
            barcodeView.BarCodeOptions  = new Camera.MAUI.BarcodeDecodeOptions(){ PossibleFormats = { Camera.MAUI.BarcodeFormat.QR_CODE } };
            	    
            Torch.Text              = "Torch On";
            barcodeView.TorchEnabled = false;
            NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);
            m_nTask                 = nTask;
        }

        private void Torch_Pressed(object sender, EventArgs e)
        {
            if (barcodeView.TorchEnabled)
            {
                Torch.Text = "Torch On";
                barcodeView.TorchEnabled = false;
            }
            else
            {
                Torch.Text = "Torch Off";
                barcodeView.TorchEnabled = true;
            }
        }

        private void barcodeView_BarcodeDetected(object sender, BarcodeEventArgs args)
        {
            if (onceOnly)
            {
                onceOnly = false;
                barcodeView.TorchEnabled = false;
                Thread.Sleep(500);
                barcodeView.BarCodeDetectionEnabled = false;

                MainThread.BeginInvokeOnMainThread(() => {
                    // On WinUI the main page is replaced through App.SetMainPage instead of
                    // popping the navigation stack.
                    if (DeviceInfo.Platform == DevicePlatform.WinUI) {
                        App.SetMainPage();
                    } else 
                    {
                        Navigation.PopToRootAsync();
                    }
                    // Uses the text of the first decoded result.
                    App.ip.SendData(args.Result[0].Text, m_szNotes, m_nTask, m_dirn);
                });
            }
        }

        private void barcodeView_CamerasLoaded(object sender, EventArgs e) {
            if (barcodeView.Cameras.Count > 0) {
                int n = 0;
                if (m_front == "1") {
                    n = 1;
                }
                // If the requested index is out of range, the last camera is used instead. For
                // example, with one camera and m_front "1", n becomes 0.
                if (barcodeView.Cameras.Count <= n) {
                    n = barcodeView.Cameras.Count - 1;
                }
                if (n>=0)
                    barcodeView.Camera = barcodeView.Cameras[n];
                // Stops and then starts the camera after the selection above.
                MainThread.BeginInvokeOnMainThread(async () => {
                    await barcodeView.StopCameraAsync();
                    await barcodeView.StartCameraAsync();
                });
            }
        }

        /// <summary>
        /// Unlike a detection, this leaves onceOnly unchanged.
        /// </summary>
        private void Cancel_Pressed(object sender, EventArgs e)
        {
            barcodeView.TorchEnabled = false;
            Thread.Sleep(500);
            barcodeView.BarCodeDetectionEnabled = false;
            MainThread.BeginInvokeOnMainThread(() => {
                Navigation.PopToRootAsync();
            });
        }
    }
}
