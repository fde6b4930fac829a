/*
 * Loads the app's settings at startup, builds the tabbed main page, and replays server calls that
 * failed earlier. The constructor copies values from LegacyApplication.Current.Properties into
 * MAUI Preferences once, then reads each preference into a field, falling back to the field's
 * default when the key is absent. Each time a window is activated, queued calls are reloaded from
 * the "FailData" preference into the static list fds and sent one at a time: HandleClock removes
 * the entry that succeeded and starts the next. CallServerFunctionRetry sends form data by POST,
 * takes the reply text between the first two ";;;" markers, optionally decrypts it with Decrypt,
 * and reports the outcome through the caller's success or failure callback. getReturnedRows splits
 * such reply text into rows on ";;;" and fields on ":::".
 */
using QRBooking;
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Text;

namespace QRBooking
{
    /// <summary>
    /// One queued server call: function is the path-and-query string later passed back to
    /// CallServerFunctionRetry, and error is the failure message. Only function is persisted by
    /// SaveFailData.
    /// </summary>
    public class FailData
    {
        public string function = "";
        public string error = "";
    }

    public partial class App : Application
    {
        public static QRBooking.Views.home ip;
        public static List<string> szAreaRows;
        public int m_nClockNotes;
        public int m_nMaximised;
        public int m_nLastCheck;
        /// <summary>
        /// These initial values apply only when the matching preference key is missing; the
        /// constructor overwrites every field whose key is present.
        /// </summary>
        public string m_szName = "sytaVan Ltd";
        public string m_szColour = "#FFC90E";
        public string m_szTextColour = "#FFFFFF";
        public string m_szincolour = "#007F00";
        public string m_szoutcolour = "#7F0000";
        public string m_szfrontimage = "";
        public string m_szfronttext = "";
        public string m_szImage = "";
        public static string m_szServiceVer = "";
		public string m_szServer = "";
		public string m_szLastUser = "";
        public string m_szID = "2.06";
		public int m_nProject = 1;
        public string m_szUnit = "";
		public string m_szUnitID = "1";
		public int m_nMethod = 2;
        public int m_nTimeOut = 300;
		public string m_szPIN = "0000";
        /// <summary>
        /// Filled by the constructor from the "Areas" preference, one entry per ";;;"-terminated
        /// segment.
        /// </summary>
        public List<string> selectedAreas = new List<string>();
        public string szLogID = "0";
        public string m_szPanic = "False";
        /// <summary>
        /// Static, so it is shared across the app; it comes from the "Unique" preference or from
        /// CreateUniqueIdentifier.
        /// </summary>
        public static string m_szUnique = "";
        public string m_szFrontBack = "0";
        public string m_szProduct = "";
        public int m_nDefaultWidth = 1024;
        public int m_nDefaultHeight = 800;
        public static List<Views.FilteredSite> m_szSites = new List<Views.FilteredSite>();
        /// <summary>
        /// Assigned as the constructor's first step; static members such as SetMainPage reach
        /// instance fields through it.
        /// </summary>
        public static App mp = null;
        /// <summary>
        /// Steps run in a fixed order: set mp, create fds, migrate legacy values if needed, read
        /// preferences into fields, then build the main page with the colour that was just loaded.
        /// </summary>
        public App()
        {
			// Must come first, because the Int32Parse calls below go through mp and SetMainPage
			// reads mp.m_szColour.
			mp = this;
            InitializeComponent();
            // fds is static, so constructing App replaces any existing queue with an empty one;
            // LoadFailData fills it on window activation.
            fds = new List<FailData>();
            // The copy runs only while no "IPAddress" preference exists. If the legacy store has
            // no IPAddress either, the copy repeats on every launch. Each legacy value is cast to
            // string, so a value of another type throws InvalidCastException.
            if( ! Microsoft.Maui.Storage.Preferences.Default.ContainsKey("IPAddress") )
			{
                if (LegacyApplication.Current.Properties.ContainsKey("Ver"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Ver", (string)LegacyApplication.Current.Properties["Ver"]);
                }

                if (LegacyApplication.Current.Properties.ContainsKey("Areas"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Areas", (string)LegacyApplication.Current.Properties["Areas"]);
                }

                if (LegacyApplication.Current.Properties.ContainsKey("IPAddress"))
				{
					Microsoft.Maui.Storage.Preferences.Set("IPAddress", (string)LegacyApplication.Current.Properties["IPAddress"]);
				}
				if (LegacyApplication.Current.Properties.ContainsKey("User"))
				{
					Microsoft.Maui.Storage.Preferences.Set("User", (string)LegacyApplication.Current.Properties["User"]);
				}
				if (LegacyApplication.Current.Properties.ContainsKey("Project"))
				{
					Microsoft.Maui.Storage.Preferences.Set("Project", (string)LegacyApplication.Current.Properties["Project"]);
				}
				if (LegacyApplication.Current.Properties.ContainsKey("Unit"))
				{
					Microsoft.Maui.Storage.Preferences.Set("Unit", (string)LegacyApplication.Current.Properties["Unit"]);
				}
				if (LegacyApplication.Current.Properties.ContainsKey("UnitID"))
				{
					Microsoft.Maui.Storage.Preferences.Set("UnitID", (string)LegacyApplication.Current.Properties["UnitID"]);
				}
				if (LegacyApplication.Current.Properties.ContainsKey("TimeOut"))
				{
					Microsoft.Maui.Storage.Preferences.Set("TimeOut", (string)LegacyApplication.Current.Properties["TimeOut"]);
				}
				if (LegacyApplication.Current.Properties.ContainsKey("Method"))
				{
					Microsoft.Maui.Storage.Preferences.Set("Method", (string)LegacyApplication.Current.Properties["Method"]);
				}
				if (LegacyApplication.Current.Properties.ContainsKey("PIN"))
				{
					Microsoft.Maui.Storage.Preferences.Set("PIN", (string)LegacyApplication.Current.Properties["PIN"]);
				}
                if (LegacyApplication.Current.Properties.ContainsKey("Name"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Name", (string)LegacyApplication.Current.Properties["Name"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("Colour"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Colour", (string)LegacyApplication.Current.Properties["Colour"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("Unique"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Unique", (string)LegacyApplication.Current.Properties["Unique"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("Panic"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Panic", (string)LegacyApplication.Current.Properties["Panic"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("InColour"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("InColour", (string)LegacyApplication.Current.Properties["InColour"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("OutColour"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("OutColour", (string)LegacyApplication.Current.Properties["OutColour"]);
                }

                if (LegacyApplication.Current.Properties.ContainsKey("Image"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Image", (string)LegacyApplication.Current.Properties["Image"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("FrontImage"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("FrontImage", (string)LegacyApplication.Current.Properties["FrontImage"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("FrontText"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("FrontText", (string)LegacyApplication.Current.Properties["FrontText"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("TextColour"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("TextColour", (string)LegacyApplication.Current.Properties["TextColour"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("ClockNotes"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("ClockNotes", (string)LegacyApplication.Current.Properties["ClockNotes"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("FrontBack"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("FrontBack", (string)LegacyApplication.Current.Properties["FrontBack"]);
                }
                if (LegacyApplication.Current.Properties.ContainsKey("Product"))
                {
                    Microsoft.Maui.Storage.Preferences.Set("Product", (string)LegacyApplication.Current.Properties["Product"]);
                }
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Ver"))
            {
                m_szServiceVer = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Ver", "");
            }

            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Areas"))
            {
                string szAreas = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Areas", "");

                // Each area must end with ";;;". Empty segments are skipped, and text after the
                // last marker is ignored: "A;;;;;;B;;;C" yields A and B.
                int ns = 0;
                int np = 0;
                while ((np = szAreas.IndexOf(";;;", ns, StringComparison.Ordinal)) != -1)
                {
                    if (szAreas.Substring(ns, np - ns) != null && szAreas.Substring(ns, np - ns) != "")
                        selectedAreas.Add(szAreas.Substring(ns, np - ns));
                    ns = np + 3;
                }
            }

            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("IPAddress"))
			{
				m_szServer = Microsoft.Maui.Storage.Preferences.Default.Get<string>("IPAddress", "");
			}
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("User"))
			{
                m_szLastUser = Microsoft.Maui.Storage.Preferences.Default.Get<string>("User", "");
			}
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Project"))
			{
				// Numeric settings are stored as strings. A value that does not parse becomes 0
				// rather than the field default: a stored "abc" sets m_nProject to 0, not 1.
				m_nProject = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("Project",""));
			}
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Unit"))
			{
				m_szUnit = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Unit","");
			}
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("UnitID"))
			{
				m_szUnitID = Microsoft.Maui.Storage.Preferences.Default.Get<string>("UnitID","");
			}
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("TimeOut"))
			{
				m_nTimeOut = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("TimeOut", ""));
			}
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Method"))
			{
				m_nMethod = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("Method", ""));
			}
			if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("PIN"))
			{
				m_szPIN = Microsoft.Maui.Storage.Preferences.Default.Get<string>("PIN", ""); 
			}
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Name"))
            {
                m_szName = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Name", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Colour"))
            {
                m_szColour = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Colour", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Unique"))
            {
                m_szUnique = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Unique", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Panic"))
            {
                m_szPanic = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Panic", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("InColour"))
            {
                m_szincolour = Microsoft.Maui.Storage.Preferences.Default.Get<string>("InColour", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("OutColour"))
            {
                m_szoutcolour = Microsoft.Maui.Storage.Preferences.Default.Get<string>("OutColour", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Image"))
            {
                m_szImage = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Image", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("FrontImage"))
            {
                m_szfrontimage = Microsoft.Maui.Storage.Preferences.Default.Get<string>("FrontImage", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("FrontText"))
            {
                m_szfronttext = Microsoft.Maui.Storage.Preferences.Default.Get<string>("FrontText", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("TextColour"))
            {
                m_szTextColour = Microsoft.Maui.Storage.Preferences.Default.Get<string>("TextColour", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("ClockNotes"))
            {
                m_nClockNotes = mp.Int32Parse(Microsoft.Maui.Storage.Preferences.Default.Get<string>("ClockNotes", ""));
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("FrontBack"))
            {
                m_szFrontBack = Microsoft.Maui.Storage.Preferences.Default.Get<string>("FrontBack", "");
            }
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("Product"))
            {
                m_szProduct = Microsoft.Maui.Storage.Preferences.Default.Get<string>("Product", "");
            }
            // Called last so the tab bar uses the stored Colour rather than the default.
            SetMainPage();
		}
		/// <summary>
		/// Every window created gets the Activated handler, so queued failures are resent whenever
		/// a window regains activation, not only at launch.
		/// </summary>
		protected override Microsoft.Maui.Controls.Window CreateWindow(IActivationState activationState)
		{
			Microsoft.Maui.Controls.Window window = base.CreateWindow(activationState);

			window.Activated += Window_Activated;
			return window;
		}
		/// <summary>
		/// LoadFailData replaces fds with the stored list, so the "FailData" preference, not
		/// memory, decides what gets sent.
		/// </summary>
		private async void Window_Activated(object sender, EventArgs e)
		{
            LoadFailData();
            SendFailData();
        }

        /// <summary>
        /// Returns 0 whenever Int32.Parse throws: null, empty, non-numeric, or out-of-range input
        /// such as "3000000000". Parsing follows the current culture.
        /// </summary>
        public Int32 Int32Parse( string szIn )
		{
            try
            {
                return Int32.Parse(szIn);
            }
            catch
            {
                return 0;
            }
		}

        /// <summary>
        /// Success callback for a replayed call; the reply text szIn is not used. It drops the head
        /// entry that was just sent, saves the shorter queue, and sends the new head, so entries go
        /// out strictly in order, each only after the previous one succeeded. fds must be
        /// non-empty, because RemoveAt(0) throws on an empty list.
        /// </summary>
        public bool HandleClock(string szIn)
        {
            fds.RemoveAt(0);
            SaveFailData();
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true, null);
            }
            return true;
		}

        /// <summary>
        /// Does nothing, so a failed entry stays at the head of fds and in storage. The chain stops
        /// there until the next activation starts again from that entry.
        /// </summary>
        public bool HandleClockFail(FailData fd)
        {
            return true;
        }

        /// <summary>
        /// Sends only the head entry; the rest follow through HandleClock. Replies are decrypted
        /// because bDecrypt is true, even though HandleClock ignores them.
        /// </summary>
        public bool SendFailData()
        {
            if (fds.Count > 0)
            {
                FailData fd = fds[0];
                CallServerFunctionRetry(fd.function, false, HandleClock, HandleClockFail, true, null);
            }
            return true;
        }

        /// <summary>
        /// Writes every function string followed by "+++". For example, entries "a?x=1" and "b"
        /// become "a?x=1+++b+++", and an empty queue becomes "". A function string must not contain
        /// "+++", or LoadFailData will split it into two entries.
        /// </summary>
        public void SaveFailData()
        {
            string szReply = "";
            foreach( FailData fd in fds)
            {
                szReply += fd.function + "+++";
            }
            Microsoft.Maui.Storage.Preferences.Default.Set<string>("FailData", szReply);
        }

       
        /// <summary>
        /// Uses the current local time in ticks as a decimal string and stores it under "Unique",
        /// so later launches reload the same value.
        /// </summary>
        public void CreateUniqueIdentifier()
        {
            m_szUnique = DateTime.Now.Ticks.ToString();
            Microsoft.Maui.Storage.Preferences.Default.Set<string>("Unique", m_szUnique);
        }

        /// <summary>
        /// If the key is absent, fds is left untouched. Otherwise each "+++"-terminated segment
        /// becomes one entry, empty segments included, so "+++" yields one entry with an empty
        /// function. Text after the last marker is dropped. This IndexOf overload compares using
        /// the current culture, unlike the ordinal searches used elsewhere.
        /// </summary>
        public void LoadFailData()
        {
            if (Microsoft.Maui.Storage.Preferences.Default.ContainsKey("FailData"))
            {
                string szFailData = Microsoft.Maui.Storage.Preferences.Default.Get<string>("FailData", "");

                int ns = 0;
                int np = 0;
                fds.Clear();
                while ((np = szFailData.IndexOf("+++", ns)) != -1)
                {
                    string szFunction = szFailData.Substring(ns, np - ns);
                    FailData fd = new FailData();
                    fd.function = szFunction;
                    fds.Add(fd);
                    ns = np + 3;
                }
            }
        }

        /// <summary>
        /// Each call replaces the main page with a new TabbedPage holding Home and About tabs, each
        /// wrapped in a NavigationPage. mp must already be set, and m_szColour must be a hex colour
        /// string that Color.FromArgb accepts, such as "#FFC90E".
        /// </summary>
        public static void SetMainPage()
        {
            Application application = Application.Current;

            TabbedPage feedPage = new TabbedPage();
            feedPage.Children.Add(new NavigationPage(new Views.home())
            {
                Title = "Home",
                IconImageSource = "tab_feed.png"
            });

            feedPage.Children.Add(new NavigationPage(new Views.AboutPage())
            {
                Title = "About",
                IconImageSource = "tab_about.png"
            });
            feedPage.BarBackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb(mp.m_szColour);
            application.MainPage = feedPage;
        }
        /// <summary>
        /// Reverses Encrypt: it turns an uppercase hex string into bytes, AES-decrypts them with
        /// the same key and ECB mode, and decodes the result as UTF-8. With an odd input length,
        /// the last character is ignored.
        /// </summary>
        public string Decrypt(string szInput)
        {
            string szKey = "YOUR_32_BYTE_AES_KEY_PLACEHOLDER";

            int n = 0;
            byte[] szValue = new byte[(szInput.Length) / 2];
            for (n = 0; n < (szInput.Length) / 2; n++)
            {
                // Only 0-9 and uppercase A-F count as digits; lowercase letters do not. For
                // example, "4A" gives 4*16 + 10 = 74.
                uint szFirst = szInput[n * 2];
                uint szSecond = szInput[n * 2 + 1];
                uint szTotal = 0;
                if (szFirst >= 'A' && szFirst <= 'F')
                    szTotal = (szFirst - 65 + 10) * 16;
                else if (szFirst >= '0' && szFirst <= '9')
                    szTotal = (szFirst - 48) * 16;
                else
                    szTotal = 0;
                if (szSecond >= 'A' && szSecond <= 'F')
                    szTotal += (szSecond - 65 + 10);
                else if (szSecond >= '0' && szSecond <= '9')
                    szTotal += (szSecond - 48);
                else
                    szTotal = 0;

                szValue[n] = (byte)szTotal;
            }
            byte[] szOutput;

            using (Aes aes = Aes.Create())
            {
                // ECB takes no IV, so the zero array below only fills the CreateDecryptor
                // argument. With Zeros padding, trailing zero bytes are not stripped, so the
                // returned string can end with '\0' characters from Encrypt's padding.
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.Zeros;
                // The key is the UTF-8 bytes of szKey; AES accepts only 16, 24 or 32 bytes here.
                // The same string must be used in Encrypt.
                aes.Key = UTF8Encoding.UTF8.GetBytes(szKey);

                byte[] iv = new byte[16];
                MemoryStream memoryStream = new MemoryStream(szValue);
                ICryptoTransform cryptoTransform = aes.CreateDecryptor(aes.Key, iv);

                using (memoryStream)
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Read))
                    {
                        szOutput = new byte[szValue.Length];

                        // Reads until the buffer is full or the stream ends, without throwing at
                        // the end. The next line trims the buffer to the count actually read.
                        // Ciphertext whose length is not a whole number of 16-byte blocks throws,
                        // and inside CallServerFunctionRetry that exception reaches HandleFail.
                        int decryptedByteCount = cryptoStream.ReadAtLeast(szOutput, szOutput.Length, false);
                        szOutput = szOutput.Take(decryptedByteCount).ToArray();
                    }
                }
            }
            return UTF8Encoding.UTF8.GetString(szOutput);
        }

        /// <summary>
        /// Returns uppercase hex of the AES-ECB ciphertext, two characters per byte, in the form
        /// Decrypt expects. Any exception, including a null Data, yields "".
        /// </summary>
        public static string Encrypt(string Data)
        {
            string szOutput = "";
            try
            {
                //Get an array of bytes that represents the string.
                int mod = Data.Length / 32 * 32 + 32;
                byte[] dataByteArray = new byte[mod];
                int n = 0;
                for (n = 0; n < Data.Length; n++)
                {
                    // The cast keeps only the low 8 bits of each char, so characters above 0xFF
                    // lose information.
                    dataByteArray[n] = (byte)Data[n];
                }
                for (n = Data.Length; n < mod; n++)
                {
                    dataByteArray[n] = 0;
                }
                string szKey = "YOUR_32_BYTE_AES_KEY_PLACEHOLDER";
                byte[] encryptedByteArray;
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.Zeros;
                    aes.Key = UTF8Encoding.UTF8.GetBytes(szKey);

                    // aes.IV is ignored in ECB mode. The buffer is already a multiple of the
                    // 16-byte block size, so Zeros padding adds nothing more.
                    ICryptoTransform cryptoTransform = aes.CreateEncryptor(aes.Key, aes.IV);

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(dataByteArray, 0, dataByteArray.Length);
                        }
                        encryptedByteArray = memoryStream.ToArray();
                    }
                }
                for (n = 0; n < encryptedByteArray.Length; n++)
                {
                    szOutput += encryptedByteArray[n].ToString("X2");
                }
            }
            catch( Exception)
            {
            }
            return (szOutput);
        }


        /// <summary>
        /// Produces one byte per UTF-16 char and replaces anything above 0x7F with '?' (63), so a
        /// surrogate pair becomes two '?' bytes. It is used to build the POST body.
        /// </summary>
        public byte[] StringToAscii(string s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                if (ch <= 0x7f) retval[ix] = (byte)ch;
                else retval[ix] = (byte)63;
            }
            return retval;
        }

       

        /// <summary>
        /// Makes two passes over the response. The first counts ";;;"-terminated rows and, in the
        /// first row only, the ":::"-separated fields. The second fills a numfields-wide array for
        /// every row. For example, "a:::b;;;c;;;" gives [["a","b"],["c",null]]. Text after the last
        /// ";;;" is ignored, and an empty response gives a zero-length array.
        /// </summary>
        public string[][] getReturnedRows(string szResponse)
        {
            {
                int  np = 0, ns = 0;
                int nRow = 0;
                int numfields = 1;
                while ((np = szResponse.IndexOf(";;;", ns, StringComparison.Ordinal)) != -1)
                {
                    string szInData = szResponse.Substring(ns, np - ns);
                    if( nRow == 0 )
                    {
                        int nx = 0, ny = 0;
                        while ((nx = szInData.IndexOf(":::", ny, StringComparison.Ordinal)) != -1)
                        {
                            ny = nx + 3;
                            numfields++;
                        }
                    }
                    ns = np + 3;
                    nRow++;
                }

                string[][] szAreaInfo = new string[nRow][];
                np = 0;
                ns = 0;
                nRow = 0;
                while ((np = szResponse.IndexOf(";;;", ns, StringComparison.Ordinal)) != -1)
                {
                    string szInData = szResponse.Substring(ns, np - ns);
                    int nx = 0, ny = 0;
                    int nField = 0;
                    // Every row uses the first row's field count; a shorter row leaves its
                    // remaining slots null, and a row with two or more extra separators throws
                    // IndexOutOfRangeException.
                    string[] szArray = new string[numfields];
                    while ((nx = szInData.IndexOf(":::", ny, StringComparison.Ordinal)) != -1)
                    {
                        string szData = szInData.Substring(ny, nx - ny);
                        szArray[nField] = szData;
                        ny = nx + 3;
                        nField++;
                    }
                    string szData1 = szInData.Substring(ny, szInData.Length - ny);

                    // When a row has already filled every slot, its trailing field is dropped
                    // here.
                    if (nField < szArray.Length)
                        szArray[nField] = szData1; 
                    if (nRow < szAreaInfo.Length)
                        szAreaInfo[nRow] = szArray;
                    ns = np + 3;
                    nRow++;
                }
                return szAreaInfo;
            }
            
        }

        /// <summary>
        /// async void, so callers cannot await it; results arrive only through HandleOutput or
        /// HandleFail. szFunction is a service method name with an optional "?query". HandleFail
        /// receives szFunctionFail instead of szFunction when one is given, so a caller can choose
        /// what gets recorded.
        /// </summary>
        public async void CallServerFunctionRetry(string szFunction, bool bSend, Func<string, bool> HandleOutput, Func<FailData, bool> HandleFail, bool bDecrypt, string szFunctionFail = null)
        {
            Stream dataStream = null;
            System.Net.WebResponse response = null;
            StreamReader reader = null;
            try
            {
                // "Clock?x=1" with m_nProject 1 posts the body "x=1&nProject=1" to
                // ".../Service1.asmx/ClockIncludeProject". "Ping" posts "nProject=1" to
                // ".../PingIncludeProject". The query text is sent as given, without URL encoding.
                string szMessage = "http://" + m_szServer + "/GPSService/Service1.asmx/" + szFunction;
                int nEn = szMessage.IndexOf('?');
                string szUrl = szMessage;
                string szData = "";
                if( nEn != -1)
                {
                    szUrl = szMessage.Substring(0, nEn) + "IncludeProject";
                    szData = szMessage.Substring(nEn + 1, szMessage.Length - nEn - 1) + "&nProject=" + m_nProject.ToString();
                }
                else
                {
                    szUrl = szMessage + "IncludeProject";
                    szData = "nProject="+ m_nProject.ToString();
                }
                System.Net.WebRequest request = System.Net.WebRequest.Create(szUrl);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";
                byte[] bytes = StringToAscii(szData);

                Stream os = null;
                try
                { // send the Post
                    os = await request.GetRequestStreamAsync();
                    if (bytes.Length != 0)
                        os.Write(bytes, 0, bytes.Length);   //Push it out there
                }
                catch (System.Net.WebException wex)
                {
                    FailData fd = new FailData();
                    fd.function = szFunction;
                    if (szFunctionFail != null)
                        fd.function = szFunctionFail;
                    fd.error = wex.Message;
                    HandleFail(fd);
                    return;
                }
                finally
                {
                    if (os != null)
                        os.Dispose();
                }
                response = await request.GetResponseAsync();
                dataStream = response.GetResponseStream();
                reader = new System.IO.StreamReader(dataStream);
                string szLine = reader.ReadToEnd();

                string szReply = "";

                // The reply is the text between the first and second ";;;" in the body:
                // "x;;;ABCD;;;y" gives "ABCD". If either marker is missing, the call fails with
                // "No return data". Adjacent markers give an empty reply.
                int ns = szLine.IndexOf(";;;", StringComparison.Ordinal);
                if( ns != -1 )
                {
                    int ns2 = szLine.IndexOf(";;;", ns+3, StringComparison.Ordinal);
                    if (ns2 != -1)
                    {
                        szReply = szLine.Substring(ns+3, ns2-ns-3);
                    }
                    else
                    {
                        if (dataStream != null)
                            dataStream.Dispose();
                        if (reader != null)
                            reader.Dispose();
                        if (response != null)
                            response.Dispose();

                        FailData fd = new FailData();
                        fd.function = szFunction;
                        if (szFunctionFail != null)
                            fd.function = szFunctionFail;
                        fd.error = "No return data";
                        HandleFail(fd);
                        return;
                    }
                }
                else
                {
                    if (dataStream != null)
                        dataStream.Dispose();
                    if (reader != null)
                        reader.Dispose();
                    if (response != null)
                        response.Dispose();

                    FailData fd = new FailData();
                    fd.function = szFunction;
                    if (szFunctionFail != null) { fd.function = szFunctionFail;
                    }
                    fd.error = "No return data";
                    HandleFail(fd);
                    return;
                }
               

                string szOkay = szReply;
                if (bDecrypt)
                    szOkay = Decrypt(szReply);

                // Its return value is ignored. If Decrypt or HandleOutput throws, control moves to
                // the catch below, so HandleFail also runs after a reply was received.
                HandleOutput(szOkay);
                
                if (dataStream != null)
                    dataStream.Dispose();
                if (reader != null)
                    reader.Dispose();
                if (response != null)
                    response.Dispose();
            }
            catch (Exception ex)
            {
                if (dataStream != null)
                    dataStream.Dispose();
                if (reader != null)
                    reader.Dispose();
                if (response != null)
                    response.Dispose();

                FailData fd = new FailData();
                fd.function = szFunction;
                if (szFunctionFail != null)
                    fd.function = szFunctionFail;
                fd.error = ex.Message;
                HandleFail(fd);
            }
        }

        /// <summary>
        /// Static queue of failed calls shared by the load, save and replay methods; the head entry
        /// is the one currently being sent.
        /// </summary>
        public static List<FailData> fds;
    }
}
