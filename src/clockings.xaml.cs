/*
 * Lets the user pick a date range, defaulting to the last seven days, and opens a clockings report
 * for it. Company name and button colours come from the shared App.mp settings. The two date
 * pickers adjust each other so the start never falls after the end, and Search passes whole-day
 * start and end timestamps to the clockreport page.
 */
using Microsoft.Maui.Platform;
using System;
using System.Globalization;
using System.Runtime.Serialization.Json;
using Image = Microsoft.Maui.Controls.Image;
using QRBooking;
using System.Net.Mail;
using System.Security.Policy;

namespace QRBooking.Views;

public partial class clockings : ContentPage
{
    
    public clockings()
    {
        InitializeComponent();
        BrandPage();
        NavigationPage.SetHasNavigationBar(this, false);
        NavigationPage.SetHasBackButton(this, false);
        DateTime dt = DateTime.Now;
        DateTo.Date = dt.Date;
        // Going back six days makes the default range seven days long, counting today.
        DateFrom.Date = dt.Date.AddDays(-6);
        
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
        btnSearch.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnSearch.TextColor = Color.FromArgb(App.mp.m_szTextColour);
        btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
        btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);

    }   

    /// <summary>
    /// Shows the same server-not-found alert whatever the FailData holds, and always returns true.
    /// </summary>
    public Boolean HandleFail(FailData fd)
    {
        DisplayAlert("Communications Problem", "Server not found", "Close");
        return true;
    }

    void Back_Tapped(object sender, EventArgs e)
    {
        Navigation.PopAsync();

    }
    void Search_Tapped(object sender, EventArgs e)
    {
        // The format fixes the time text, so the start is midnight and the end is 23:59:59,
        // covering all of both days.
        string dt_start = DateFrom.Date.Value.ToString("yyyy-MM-dd 00:00:00", CultureInfo.InvariantCulture);
        string dt_end = DateTo.Date.Value.ToString("yyyy-MM-dd 23:59:59", CultureInfo.InvariantCulture);

        if (DateTo.Date < DateFrom.Date)
        {
            DisplayAlert("Warning", "End date cannot be before start date", "Close");
            return;
        }

        Navigation.PushAsync(new clockreport(dt_start, dt_end));
        
    }

    private void DateTo_DateSelected(object sender, DateChangedEventArgs e)
    {
        // Pulling the start back to the new end keeps the range in order.
        if (DateTo.Date < DateFrom.Date)
        {
            DateFrom.Date = DateTo.Date;
        }
    }

    private void DateFrom_DateSelected(object sender, DateChangedEventArgs e)
    {
        // Pushing the end forward to the new start keeps the range in order.
        if (DateTo.Date < DateFrom.Date)
        {
            DateTo.Date = DateFrom.Date;

        }
    }
}
