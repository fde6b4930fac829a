/*
 * Lets the user choose a task and a work area from two lists loaded from the server, then passes
 * the chosen row IDs back to the home page. The constructor sends the task query. HandleReturn
 * fills the task picker and only then sends the work-area query, so the lists load one after the
 * other, and the second request is skipped if the first reply is null. Both pickers put a
 * placeholder at index 0, so picker index n maps to returned row n-1. OK_Tapped checks both
 * choices, closes the page and calls TaskChosen on home; Back_Tapped closes it and calls
 * Cancelled.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;



namespace QRBooking.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class taskselect : ContentPage
    {
        /// <summary>
        /// Column 0 holds the description shown in cbTasks, and column 1 holds the DOC_ID that
        /// OK_Tapped passes on. This field is set only by HandleReturn.
        /// </summary>
        string[][] szTaskRows;
        string[][] szWorkAreaRows;
		home m_hm;
		string m_dirn = "In";


		public taskselect (home hm,string dirn)
        {
            InitializeComponent();
			BrandPage();
			m_hm = hm;
			m_dirn = dirn;
			NavigationPage.SetHasNavigationBar(this, false);
            NavigationPage.SetHasBackButton(this, false);

            // Items are added in returned row order, so the picker order matches szTaskRows.
            string szSQL = "select BuildTaskDescription, DOC_ID from TEMPLATE_60156 order by BuildTaskDescription";

			App.mp.CallServerFunctionRetry("GetSQLData?TID=60156&szSQL=" + App.Encrypt(szSQL), false, HandleReturn, HandleFail, true, null);

		}
        public void BrandPage()
        {
            lblCompany.Text = App.mp.m_szName;
            btnBack.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btnBack.TextColor = Color.FromArgb(App.mp.m_szTextColour);
            btnOK.BackgroundColor = Color.FromArgb(App.mp.m_szColour);
            btnOK.TextColor = Color.FromArgb(App.mp.m_szTextColour);

        }

		/// <summary>
		/// Both queries share this failure handler.
		/// </summary>
		public bool HandleFail(FailData fd)
		{
			// If this fails then the phone cannot access the url 
			DisplayAlert("Communications Problem", "Server not found", "Close");
			return true;
		}
		public bool HandleReturn(string szIn)
		{
            // If the reply is null, the picker stays as it was and the work-area query is never
            // sent.
            if (szIn != null)
            {
                cbTasks.Items.Clear();
                cbTasks.Items.Add("<Select Task>");
                szTaskRows = App.mp.getReturnedRows(szIn);
                int i = 0;
                string szTaskId = "";
                foreach (string[] sz in szTaskRows)
                {
                    cbTasks.Items.Add(sz[0]);
                    if (szTaskId == sz[1])
                    {
                        cbTasks.SelectedIndex = i;
                    }
                    i++;
                }
                // Whatever the loop chose, this sets the placeholder as the selection, so the user
                // must pick a task explicitly.
                cbTasks.SelectedIndex = 0;

                string szSQL = "select BuildWorkAreaDescription, DOC_ID from TEMPLATE_60155 order by BuildWorkAreaDescription";

                App.mp.CallServerFunctionRetry("GetSQLData?TID=60155&szSQL=" + App.Encrypt(szSQL), false, HandleWorkArea, HandleFail, true, null);
            }
            return true;
		}

        public bool HandleWorkArea(string szIn)
        {
            if (szIn != null)
            {
                cbWorkAreas.Items.Clear();
                cbWorkAreas.Items.Add("<Select Work Area>");
                szWorkAreaRows = App.mp.getReturnedRows(szIn);
                int i = 0;
                string szWorkAreaId = "";
                foreach (string[] sz in szWorkAreaRows)
                {
                    cbWorkAreas.Items.Add(sz[0]);
                    if (szWorkAreaId == sz[1])
                    {
                        cbWorkAreas.SelectedIndex = i;
                    }
                    i++;
                }
                cbWorkAreas.SelectedIndex = 0;
            }
            return true;
        }

        void Back_Tapped(object sender, System.EventArgs e)
        {
			Navigation.PopAsync();
			// Home is notified only after the pop has been requested.
			m_hm.Cancelled();
        }
		void OK_Tapped(object sender, System.EventArgs e)
        {

			// Index 0 is the placeholder and -1 means no selection, so both are rejected.
			if (cbTasks.SelectedIndex <= 0)
			{
				DisplayAlert("Site", "Please select a task or cancel booking", "Close");
				return;
			}

            if (cbWorkAreas.SelectedIndex <= 0)
            {
                DisplayAlert("Site", "Please select a work area or cancel booking", "Close");
                return;
            }

            Navigation.PopAsync();
            // Choosing the third entry (index 2) sends szTaskRows[1][1], because the placeholder
            // shifts every index by one.
            m_hm.TaskChosen(szTaskRows[cbTasks.SelectedIndex - 1][1], szWorkAreaRows[cbWorkAreas.SelectedIndex - 1][1]);
        }
	}
}
