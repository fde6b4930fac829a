/*
 * Fetches a customer's settings from a registration server by the code typed into tbID and applies
 * them to the app. Pressing Enter in the box or tapping Save calls CallServerFunctionRetry, which
 * sends the code and cuts the reply down to the text between the first two ";;;" markers.
 * HandleReturn splits that text into rows, and ForceSettings copies fixed columns of the first row
 * into App.mp fields and Preferences, then re-brands the pages. HandleFail shows an alert whenever
 * the request or the reply handling fails.
 */
using System.Net;

namespace QRBooking.Views;

public partial class import : ContentPage
{
	public import()
	{
		InitializeComponent();

        // Colours the page from the App.mp values that are current when the page is built.
        BrandPage();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        // Runs the same import as Save, but first disables the box so the code cannot be edited
        // while the request runs.
        tbID.Completed += (object? sender, EventArgs e) => {

            App.mp.CreateUniqueIdentifier();

            // Make it non-editable while processing
            tbID.IsEnabled = false;

            String szCode = "";

            // A null box sends an empty ID rather than failing.
            if (tbID.Text != null)
            {
                szCode = tbID.Text.Trim();
            }

            CallServerFunctionRetry( szCode );
        };

    }

    /// <summary>
    /// Reads m_szName, m_szColour and m_szTextColour, so it must run after ForceSettings has
    /// updated them.
    /// </summary>
    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        btnSave.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnSave.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        btnCancel.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnCancel.TextColor = Color.FromArgb(App.mp.m_szTextColour);
    }

    private
        void Save_Tapped(
            object sender
            , EventArgs e
        )
    {

        App.mp.CreateUniqueIdentifier();

        String szCode = "";

        if (tbID.Text != null)
        {
            szCode = tbID.Text.Trim();
        }

        CallServerFunctionRetry(szCode);
    }

    private
        void Cancel_Tapped(
            object sender
            , EventArgs e
        )
    {
        // go back
        Navigation.PopAsync();
    }

    /// <summary>
    /// The alert is not awaited, and the result is always true.
    /// </summary>
    public
        bool HandleFail()
    {
        DisplayAlert("Communications Problem", "Customer server not found", "Close");

        return true;
    }

    public
        bool HandleReturn(string szIn)
    {

        if (szIn != null)
        {

            // The reply text has ";;;" appended before it is split into rows.
            string[][] aaszRows = App.mp.getReturnedRows(szIn + ";;;");

            // An empty reply, for example when the closing marker was missing, counts as an
            // unknown ID. The first row must have at least 40 columns; a shorter row throws, and
            // the caller's catch then reports a server failure instead.
            if ((aaszRows.Length > 0) && (szIn != ""))
            {
                // Force settings from settings for customer

                ForceSettings(
                    aaszRows[0][0], aaszRows[0][1], aaszRows[0][2], aaszRows[0][3] 
                    , aaszRows[0][4], aaszRows[0][5], aaszRows[0][6] ,aaszRows[0][10]
                    , aaszRows[0][11], aaszRows[0][12], aaszRows[0][13], aaszRows[0][14]
                    , aaszRows[0][15], aaszRows[0][22], aaszRows[0][39], aaszRows[0][36]
                );

                DisplayAlert("Customer ID", "Customer settings imported successfully", "Close");
            }
            else
            {
                DisplayAlert("Customer ID", "This customer ID is not recognised", "Close");
            }
        }

        // go back
        Navigation.PopAsync();
        // The page is closed after either alert, and also when szIn is null.
        return true;
    }

    public
        void ForceSettings(
            string szIP, 
            string szProject, 
            string szTimeout, 
            string szMethod, 
            string szName, 
            string szColour, 
            string szImage,
            string pin,
            string szFrontBack,
            string incolour,
            string outcolour,
            string frontimage,
            string fronttext,
            string TextColour,
            string szClockNotes,
            string szProduct
        )
    {

        // Each imported value is stored both in App.mp for the running app and in Preferences so
        // it persists.
        App.mp.m_szServer = szIP;

        App.mp.m_nProject = App.mp.Int32Parse(szProject);
        App.mp.m_nTimeOut = App.mp.Int32Parse(szTimeout);

        Preferences.Default.Set("IPAddress", App.mp.m_szServer);
        Preferences.Default.Set("Project", szProject);
        Preferences.Default.Set("TimeOut", szTimeout);

        // Only these three labels change the method: "Both" gives 2, "QR Code" gives 1 and
        // "Geolocation" gives 0. Any other text leaves the current method and its preference
        // unchanged.
        if (szMethod == "Both")
        {
            App.mp.m_nMethod = 2;
            Preferences.Default.Set("Method", "2");
        }

        if (szMethod == "QR Code")
        {
            App.mp.m_nMethod = 1;
            Preferences.Default.Set("Method", "1");
        }

        if (szMethod == "Geolocation")
        {
            App.mp.m_nMethod = 0;
            Preferences.Default.Set("Method", "0");
        }

        // Empty name and colour fields fall back to fixed defaults, so the branding code always
        // has a value to parse.
        if (szName == "")
        {
            szName = "sytaVan Ltd";
        }

        App.mp.m_szName = szName;

        Preferences.Default.Set("Name", szName);

        if (szColour == "")
        {
            szColour = "#FFC90E";
        }

        App.mp.m_szColour = szColour;

        Preferences.Default.Set("Colour", szColour);

        Preferences.Default.Set("Image", szImage);
        App.mp.m_szImage = szImage;

        Preferences.Default.Set("FrontImage", frontimage);
        App.mp.m_szfrontimage = frontimage;

        Preferences.Default.Set("PIN", pin);
        App.mp.m_szPIN = pin;

        if (incolour == "")
        {
            incolour = "#007F00";
        }

        Preferences.Default.Set("InColour", incolour);
        App.mp.m_szincolour = incolour;

        if (outcolour == "")
        {
            outcolour = "#7F0000";
        }

        Preferences.Default.Set("OutColour", outcolour);
        App.mp.m_szoutcolour = outcolour;

        Preferences.Default.Set("FrontText", fronttext);
        App.mp.m_szfronttext = fronttext;

        if (TextColour == "")
        {
            TextColour = "#ffffff";
        }

        Preferences.Default.Set("TextColour", TextColour);
        App.mp.m_szTextColour = TextColour;

        Preferences.Default.Set("ClockNotes", szClockNotes);
        App.mp.m_nClockNotes = App.mp.Int32Parse(szClockNotes);

        // Only "1" is kept; any other value, including an empty one, is stored as "0".
        if (szFrontBack == "1")
        {
            App.mp.m_szFrontBack = szFrontBack;
            Preferences.Default.Set("FrontBack", App.mp.m_szFrontBack);
        }
        else
        {
            App.mp.m_szFrontBack = "0";
            Preferences.Default.Set("FrontBack", App.mp.m_szFrontBack);
        }

        Preferences.Default.Set("Product", szProduct);
        App.mp.m_szProduct = szProduct;
        
        // re-brand each page

        home.ip.BrandPage();
        AboutPage.ap.BrandPage();
        // Re-branding comes after every field is set, because each BrandPage reads the new App.mp
        // values. The tab bar cast throws if the main page is not a TabbedPage.
        BrandPage();

        ((TabbedPage)Application.Current.MainPage).BarBackgroundColor = Color.FromArgb(App.mp.m_szColour);

    }

    public async void CallServerFunctionRetry( string szCode )
    {

        // Try to start communications with server

        WebResponse response = null;
        Stream dataStream = null;
        StreamReader reader = null;

        try
        {

            // When no "Registration" preference is saved, the built-in default base URL is used.
            // The code is escaped, and a null code becomes empty.
            String szURL = Preferences.Default.Get("Registration", "https://registration.example") + "/RegistrationService/Customer.asmx/GetTabletSetupEx?ID=" + Uri.EscapeDataString(szCode ?? "");

            // The query is sent as a POST body instead of in the URL. For
            // "...GetTabletSetupEx?ID=AB12", szMethod is everything before '?' and szParams is
            // "ID=AB12".
            int nPos = szURL.IndexOf('?');
            string szMethod = szURL;
            string szParams = "";

            if (nPos != -1)
            {
                szMethod = szURL.Substring(0, nPos);
                szParams = szURL.Substring(nPos + 1, szURL.Length - nPos - 1);
            }

            WebRequest request = WebRequest.Create(szMethod);

            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";

            // An empty szParams gives an empty array, and then nothing is written to the body.
            byte[] byteArray = App.mp.StringToAscii(szParams);

            Stream newStream = null;

            try
            {
                newStream = await request.GetRequestStreamAsync();

                if (byteArray.Length > 0)
                {
                    newStream.Write(byteArray, 0, byteArray.Length); // Write the data.
                }
            }
            catch (WebException)
            {
                // Only a WebException while opening or writing the request stream is handled here;
                // any other error reaches the outer catch.
                HandleFail();
                return;
            }
            finally
            {
                if (newStream != null)
                {
                    newStream.Dispose();
                }
            }

            // The reply is read whole before the markers are searched for.
            response = await request.GetResponseAsync();

            dataStream = response.GetResponseStream();

            reader = new StreamReader(dataStream);

            string szDataString = reader.ReadToEnd();

            string szDataString2 = "";

            // The payload sits between the first two ";;;" markers. For
            // "<string>;;;ROW;;;</string>", nStart is 8, nEnd is 14, and the substring from 11
            // with length 3 is "ROW".
            int nStart = szDataString.IndexOf(";;;", 0, StringComparison.Ordinal);

            if (nStart != -1)
            {
                int nEnd = szDataString.IndexOf(";;;", nStart + 3, StringComparison.Ordinal);

                if (nEnd != -1)
                {
                    szDataString2 = szDataString.Substring(nStart + 3, nEnd - nStart - 3);
                }
                else
                {
                    // An opening marker with no closing one still calls HandleReturn, but with an
                    // empty string, so the user is told the ID is not recognised.
                    HandleReturn(szDataString2);

                    if (dataStream != null)
                    {
                        dataStream.Dispose();
                    }

                    if (reader != null)
                    {
                        reader.Dispose();
                    }

                    if (response != null)
                    {
                        response.Dispose();
                    }

                    return;
                }
            }
            else
            {
                if (dataStream != null)
                {
                    dataStream.Dispose();
                }

                if (reader != null)
                {
                    reader.Dispose();
                }

                if (response != null)
                {
                    response.Dispose();
                }

                // A reply with no marker at all is reported as a server failure.
                HandleFail();
                return;
            }

            HandleReturn(szDataString2);

            if (dataStream != null)
            {
                dataStream.Dispose();
            }

            if (reader != null)
            {
                reader.Dispose();
            }

            if (response != null)
            {
                response.Dispose();
            }

        }
        catch (System.Exception)
        {

            // Catches any failure, including exceptions thrown inside HandleReturn or
            // ForceSettings, disposes whatever was opened and shows the server-failure alert.
            if (dataStream != null)
            {
                dataStream.Dispose();
            }

            if (reader != null)
            {
                reader.Dispose();
            }

            if (response != null)
            {
                response.Dispose();
            }

            HandleFail();
        }

    }

}
