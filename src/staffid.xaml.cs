/*
 * Lets staff set the unit ID that this device is bound to. On opening, the page shows the stored
 * unit, applies the company branding and asks the server for the matching record. If that record's
 * last-setting value is five characters or fewer, the unit box becomes editable. After OK is
 * confirmed, the typed unit is looked up the same way. An unclaimed record is saved as the local
 * unit, and the device's unique identifier is then written into that record's last-setting field.
 */
using QRBooking;
using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;


namespace QRBooking.Views;

public partial class staffid : ContentPage
{
    home m_hm = null;
    /// <summary>
    /// Both fields hold the first returned row's DOC_ID and CARERSLastSettingID, filled by either
    /// server callback; docID later targets the edit request.
    /// </summary>
    String docID = "";
    String handID = "";

    public staffid(home hm)
    {
        InitializeComponent();
        BrandPage();

        m_hm = hm;
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        tbUnit.Text = App.mp.m_szUnit;

        // A non-empty stored unit locks the box until the server lookup shows its record
        // unclaimed.
        if (App.mp.m_szUnit.Length > 0)
        {
            tbUnit.IsEnabled = false;
        }
            
        // Single quotes are doubled so the unit stays inside the SQL literal, e.g. A'1 becomes
        // A''1.
        String szSQL = "select DOC_ID, CARERSLastSettingID from TEMPLATE_1006 where CARERSOnlineID='" + App.mp.m_szUnit.Replace("'", "''") + "' and CARERSFORMERRESIDENT<>1 ";
        App.mp.CallServerFunctionRetry("GetSQLData?TID=1006&szSQL=" + App.Encrypt(szSQL), false, HandleReturn, HandleFail, true, null);
    }


    void GetHHData()
    {
        // If the box text is null, the ?. yields null and the concatenation treats it as empty.
        String szSQL = "select DOC_ID, CARERSLastSettingID from TEMPLATE_1006 where CARERSOnlineID='" + tbUnit.Text?.Replace("'", "''") + "' and CARERSFORMERRESIDENT<>1 ";
        App.mp.CallServerFunctionRetry("GetSQLData?TID=1006&szSQL=" + App.Encrypt(szSQL), false, HandleHH, HandleFail, true, null);
    }


    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;

        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        btnOK.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnOK.TextColor = Color.FromArgb(App.mp.m_szTextColour);
    }


    public bool HandleFail(FailData fd)
    {
        DisplayAlert("Communications Problem", "Server not found", "Close");
        return true;
    }


    public bool HandleReturn(String szIn)
    {
        HandleReturnAsync(szIn);
        return true;
    }
    public bool HandleReturnAsync(String szIn)
    {
        String[][] lstData = App.mp.getReturnedRows(szIn);

        if (lstData.Length > 0)
        {
            docID = lstData[0][0];
            handID = lstData[0][1];

            // Five characters or fewer counts as unclaimed, so an empty value (length 0) unlocks
            // the box.
            if (handID.Length <= 5)
            {
                tbUnit.IsEnabled = true;
            }
        }
        return true;
    }

    public bool HandleHH(String szIn)
    {
        HandleHHAsync(szIn);
        return true;
    }
    public async Task<bool> HandleHHAsync(String szIn)
    {
        String[][] lstData = App.mp.getReturnedRows(szIn);

        if (lstData.Length > 0)
        {
            docID = lstData[0][0];
            handID = lstData[0][1];

            if (handID.Length <= 5)
            {
                // A new unique identifier is created only when the unit really differs from the
                // stored one, ignoring surrounding spaces; the untrimmed text is what gets stored
                // below.
                if (App.mp.m_szUnit != tbUnit.Text.Trim())
                {
                    App.mp.CreateUniqueIdentifier();
                }

                App.mp.m_szUnit = tbUnit.Text;

                Preferences.Default.Set("Unit", tbUnit.Text);

                // The page closes before the edit request is sent, and HandleInsert ignores the
                // response.
                await Navigation.PopAsync();

                // The edit payload uses the field:::value;;; form.
                String szInsert = "CARERSLastSettingID:::" + App.m_szUnique + ";;;";
                App.mp.CallServerFunctionRetry("EditSQLData?TID=1006&DID=" + docID + "&szSQL=" + App.Encrypt(szInsert), false, HandleInsert , HandleFail, true, null);
            }
            else
            {
                await DisplayAlert("ID Change", "This ID has already been used. Contact your supervisor", "Close");
            }
        }
        else
        {
            // The choice from this two-button alert is discarded.
            await DisplayAlert("ID Change", "This ID does not exist on the server", "OK" , "Cancel");
            return true;
        }
        return true;
    }

    public bool HandleInsert(String szIn)
    {
        return true;
    }


    private async void btnOK_Clicked(object sender, EventArgs e)
    {
        // With both accept and cancel buttons, DisplayAlert returns true only for OK.
        bool bYes = await DisplayAlert("ID Change", "Once you have set the ID, it cannot be amended", "OK" , "Cancel");
        if (bYes == true)
        {
            GetHHData();
        }
    }

    private void btnBack_Clicked(object sender, EventArgs e)
    {
        Navigation.PopAsync();
    }
}
