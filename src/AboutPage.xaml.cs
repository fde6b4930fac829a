/*
 * Shows the about page without a navigation bar, labelled with App.mp's company name and "Version
 * " plus m_szID.
 */
namespace QRBooking.Views;

public partial class AboutPage : ContentPage
{
    public static AboutPage ap;

    public AboutPage()
    {
        InitializeComponent();
        ap = this;
        BrandPage();
        NavigationPage.SetHasNavigationBar(this, false);
        lblVersion.Text = "Version " + App.mp.m_szID;
    }

    public void BrandPage()
    {
        lblCompany.Text = App.mp.m_szName;
    }
}
