/*
 * Shows a full-screen, brand-coloured message page and hands the user's answer back through two
 * caller-supplied callbacks. The constructor picks one of three layouts from the branding name in
 * App.mp: a RAMS confirmation checkbox, a vehicle-and-expenses form (only when home.ip.m_dirn is
 * "Out"), or a free-text notes box. Login_Tapped repeats the same branch test, so each layout
 * produces its matching result string. For the checkbox layout, App.mp.m_nLastCheck carries the
 * answer between openings and is kept in step by cbRAMS_CheckedChanged.
 */
namespace QRBooking.Views;
public partial class DisplayMessage : ContentPage
{
    /// <summary>
    /// Called with the result text on confirm; the returned int is ignored.
    /// </summary>
    Func<String, Task<int>> m_Output;
    /// <summary>
    /// Called with an empty string when the user goes back.
    /// </summary>
    Func<String, Task<int>> m_Fail;
    /// <summary>
    /// An nComment of 1 shows the comment row in the RAMS and notes layouts, and any other value
    /// hides it. The vehicle layout ignores nComment.
    /// </summary>
    public DisplayMessage(int nComment, string text, Color colour, Func<String, Task<int>> Output, Func<String, Task<int>> Fail)
    {
        InitializeComponent();
        BrandPage();

        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);

        BackgroundColor = colour;
        backDisp.BackgroundColor = colour;

        // Run Dialogue
        lblMessage.Text = text;
        m_Output = Output;
        m_Fail = Fail;

        if (App.mp.m_szName == "TaldeVel")
        {
            lblComment.Text = "Have you read and understood the RAMS issued for the job?";
            slPad.IsVisible = false;
            if (nComment == 1)
            {
                lblComment.IsVisible = true;
                cbRAMS.IsVisible = true;
            }
            else
            {
                lblComment.IsVisible = false;
                cbRAMS.IsVisible = false;
            }

            // A stored value of 0 starts the box unchecked and red. Any other value starts it
            // checked and green.
            if (App.mp.m_nLastCheck == 0)
            {
                cbRAMS.Color = Colors.Red;
                cbRAMS.IsChecked = false;
            }
            else
            {
                cbRAMS.Color = Colors.LightGreen;
                cbRAMS.IsChecked = true;
            }
        }
        else if (App.mp.m_szName == "Jallenex" && home.ip.m_dirn == "Out")
        {
            lblCompanyVehicle.IsVisible = true;
            cbCompanyVehicle.IsVisible = true;
            lblExpenses.IsVisible = true;
            slExpenses.IsVisible = true;
            tbExpenses.IsVisible = true;
            // The items are cleared before being added, so the picker holds exactly three entries.
            // Their order (0 personal, 1 company, 2 public transport) must match Login_Tapped and
            // cbCompanyVehicle_SelectedIndexChanged.
            cbCompanyVehicle.Items.Clear();
            cbCompanyVehicle.Items.Add("Personal Vehicle");
            cbCompanyVehicle.Items.Add("Company Vehicle");
            cbCompanyVehicle.Items.Add("Public Transport");
            cbCompanyVehicle.SelectedIndex = 0;
        }
        else
        {
            lblComment.Text = "Notes (if required)";
            cbRAMS.IsVisible = false;
            if (nComment == 1)
            {
                lblComment.IsVisible = true;
                slPad.IsVisible = true;
            }
            else
            {
                lblComment.IsVisible = false;
                slPad.IsVisible = false;
            }
        }
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;

        btnLogin.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnLogin.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);
    }
    void Back_Tapped(object sender, EventArgs e)
    {
        // Fail is invoked before the pop and is not awaited.
        m_Fail.Invoke("");
        Navigation.PopAsync();
    }

    /// <summary>
    /// Only sends the result; this handler does not pop the page.
    /// </summary>
    async void Login_Tapped(object sender, EventArgs e)
    {
        // Run comment procedures
        if (App.mp.m_szName == "TaldeVel")
        {
            // Reads the shared flag rather than cbRAMS.IsChecked; the CheckedChanged handler keeps
            // the two in step.
            if (App.mp.m_nLastCheck == 0)
            {
                await m_Output.Invoke("Do not proceed & contact project manager.");
            }
            else
            {
                await m_Output.Invoke("Ok to proceed.");
            }
        }
        else if (App.mp.m_szName == "Jallenex" && home.ip.m_dirn == "Out")
        {
            string szMsg = "";
            // For example, index 0 with miles "12" and expenses "5" gives "Personal
            // Vehicle\r\nMileage: 12\r\nExpenses: 5\r\n". Index 2, or no selection (-1), falls to
            // the public transport text.
            if (cbCompanyVehicle.SelectedIndex == 0)
            {
                szMsg = "Personal Vehicle\r\n";
                szMsg += "Mileage: " + tbMilesDriven.Text + "\r\n";
                szMsg += "Expenses: " + tbExpenses.Text + "\r\n";
            }
            else if (cbCompanyVehicle.SelectedIndex == 1)
            {
                szMsg = "Company Vehicle\r\n";
                szMsg += "Expenses: " + tbExpenses.Text + "\r\n";
            }
            else
            {
                szMsg = "Public Transport\r\n";
                szMsg += "Expenses: " + tbExpenses.Text + "\r\n";
            }
                
             await m_Output.Invoke(szMsg);
        }
        else
        {
            await m_Output.Invoke(tbComment.Text);
        }
    }

    /// <summary>
    /// Stores 0 for unchecked and 1 for checked, so the next page opened starts from this answer.
    /// </summary>
    private void cbRAMS_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        if (cbRAMS.IsChecked == false)
        {
            cbRAMS.Color = Colors.Red;
            App.mp.m_nLastCheck = 0;
        }
        else
        {
            cbRAMS.Color = Colors.LightGreen;
            App.mp.m_nLastCheck = 1;
        }
    }

    private void cbCompanyVehicle_SelectedIndexChanged(object sender, EventArgs e)
    {
        // The mileage row is visible only for the personal vehicle choice, the only one whose
        // output includes mileage.
        if (cbCompanyVehicle.SelectedIndex == 0)
        {
            lblMilesDriven.IsVisible = true;
            slMilesDriven.IsVisible = true;
            tbMilesDriven.IsVisible = true;
        }
        else
        {
            lblMilesDriven.IsVisible = false;
            slMilesDriven.IsVisible = false;
            tbMilesDriven.IsVisible = false;
        }
    }
}
