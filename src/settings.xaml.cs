/*
 * Shows the app's connection and check-in settings, copied from the shared App.mp object into
 * editable fields, and styles the page with its name and colours. Back copies the fields into
 * App.mp and Preferences, then returns to the root page. Cancel returns without saving.
 * ForceSettings only fills the fields, so its values persist only if Back is tapped afterwards.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Maui.Storage;
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Camera.MAUI;
using System.Reflection.PortableExecutable;
using static System.Net.WebRequestMethods;

namespace QRBooking.Views;
public partial class settings : ContentPage
{
    /// <summary>
    /// Holds the most recently constructed page instance.
    /// </summary>
    public static settings m_this;

    public settings()
    {
        InitializeComponent();
        m_this = this;
        BrandPage();
        tbIP.Text = App.mp.m_szServer;
        tbProduct.Text = App.mp.m_nProject.ToString();
        tbPIN.Text = App.mp.m_szPIN;
        tbTimeOut.Text = App.mp.m_nTimeOut.ToString();
        tbUnit.Text = App.mp.m_szUnitID;
        cbMethod.Items.Add("Geolocation");
        cbMethod.Items.Add("QR Code");
        cbMethod.Items.Add("Both");
        // Must follow the three Adds: index 0, 1 or 2 maps to Geolocation, QR Code or Both in that
        // order.
        cbMethod.SelectedIndex = App.mp.m_nMethod;
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        // FromArgb parses a hex colour string.
        btnCancel.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnCancel.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);
    }

    private void Back_Tapped(object sender, EventArgs e)
    {
        App.mp.CreateUniqueIdentifier();
        App.mp.m_szServer = tbIP.Text;
        App.mp.m_nProject = App.mp.Int32Parse(tbProduct.Text);
        App.mp.m_nTimeOut = App.mp.Int32Parse(tbTimeOut.Text);
        App.mp.m_szPIN = tbPIN.Text;
        App.mp.m_szUnitID = tbUnit.Text;
        Preferences.Default.Set("IPAddress", App.mp.m_szServer);
        // Stores the raw box text, not the parsed App.mp.m_nProject value.
        Preferences.Default.Set("Project", tbProduct.Text);
        Preferences.Default.Set("PIN", tbPIN.Text);
        Preferences.Default.Set("UnitID", tbUnit.Text);
        Preferences.Default.Set("TimeOut", tbTimeOut.Text);
        App.mp.m_nMethod = cbMethod.SelectedIndex;
        // Saved as the index text, e.g. "1" for QR Code.
        Preferences.Default.Set("Method", cbMethod.SelectedIndex.ToString());
        // Home applies the method when it appears, so the fields are written before going back.
        Navigation.PopToRootAsync();
    }

    public void ForceSettings(string szIP, string szProject, string szTimeout, string szMethod)
    {
        tbIP.Text = szIP;
        tbProduct.Text = szProject;
        tbTimeOut.Text= szTimeout;
        // nCounter tracks the item index; with no match the selection is left unchanged.
        int nCounter = 0;
        foreach (string strItem in cbMethod.Items)
        {
            if (strItem == szMethod)
            {
                cbMethod.SelectedIndex = nCounter;
            }
            nCounter++;
        }
    }
    
    /// <summary>
    /// Edits are discarded, since nothing is written back to App.mp or Preferences.
    /// </summary>
    private void Cancel_Tapped(object sender, EventArgs e) { Navigation.PopToRootAsync(); }
}
