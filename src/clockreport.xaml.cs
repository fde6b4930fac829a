/*
 * Asks the server for a clocking report on the current unit over a date range, and draws each
 * table in the reply as a grid of labels. The two-argument constructor styles the page, hides the
 * navigation bar, and hands HandleReturn and HandleFail to the retry call as callbacks.
 * HandleReturn cuts the reply at the first closing body tag and parses it as XML. It then clears
 * mainPanel and builds one Grid per table element, collecting the row ID attributes into IDs as it
 * goes.
 */
using System.Xml.Linq;

namespace QRBooking.Views;

public partial class clockreport : ContentPage
{
    /// <summary>
    /// Comma-separated ID attribute values of every tr in the last reply. It is reset on each
    /// HandleReturn call, so rows with IDs 4 and 9 give "4,9".
    /// </summary>
    string IDs = "";
	public clockreport()
	{
		InitializeComponent();
	}

  public void BrandPage()
  {
      btnBack.BackgroundColor = Color.FromArgb(
        App.mp.m_szColour);
      btnBack.TextColor = Color.FromArgb(
        App.mp.m_szTextColour);
  }

  public bool HandleReturn(string szIn)
  {
      IDs = "";

      if (szIn != null)
      {
          string szData = szIn;

          // The cut keeps the 7-character "</body>" itself, so anything after the tag is never
          // parsed. A reply without the tag returns true and leaves the panel untouched.
          int end = szData.IndexOf("</body>", StringComparison.Ordinal);

          if (end != -1)
          {
              szData = szData.Substring(0, end + 7);
          }

          if (end == -1)
          {
              return true;
          }

          var doc = XDocument.Parse(szData);
          // The first element in document order is the root element, and its Descendants below are
          // searched at every depth.
          var bodyXML = doc.Descendants().ElementAt(0);

          var els = bodyXML.Descendants();

          // The panel is cleared only after Parse has succeeded. If Parse throws, the exception
          // leaves the method and the previous grids stay.
          mainPanel.Children.Clear();

          foreach (System.Xml.Linq.XElement el in els)
          {
              if (el.Name == "table") //This is the table
              {
                  // iRow counts tr elements. Only row 0 adds column definitions, so the first
                  // row's td count sets the number of columns.
                  int iRow = 0;
                  Grid newGrid = new Grid();
                  // The black background shows through the 2.0 spacing and 1.0 padding around the
                  // white cells, so it draws as cell borders.
                  newGrid.BackgroundColor = Colors.Black;
                  newGrid.Margin = 0.0;
                  newGrid.RowSpacing = 2.0;
                  newGrid.ColumnSpacing = 2.0;
                  newGrid.Padding = new Thickness(1.0);
                  
                  var newEls = el.Descendants();

                  foreach (System.Xml.Linq.XElement el2 in newEls)
                  {
                      if (el2.Name == "tr")
                      {
                          RowDefinition rd = new RowDefinition();
                          rd.Height = new GridLength(1, GridUnitType.Star);
                          newGrid.RowDefinitions.Add(rd);
                          var atts = el2.Attributes();

                          foreach (System.Xml.Linq.XAttribute att in atts)
                          {
                              if (att.Name == "ID")
                              {
                                if (IDs == "")
                                {
                                  IDs += att.Value;
                                }
                                else
                                {
                                  IDs = IDs + "," + att.Value;
                                }       
                              }
                          }

                          int iCol = 0;
                          // td elements come in document order and iCol rises per cell, so the
                          // first td lands in column 0.
                          var newEls2 = el2.Descendants();

                          foreach (System.Xml.Linq.XElement el3 in newEls2)
                          {
                              if (el3.Name == "td")
                              {
                                  StackLayout vs = new StackLayout();
                                  vs.BackgroundColor = Colors.White;
                                  Label text = new Label();
                                  text.Margin = 1.0;
                                  text.BackgroundColor = Colors.White;
                                  text.TextColor = Colors.Black;

                                  var att2 = el3.Attributes();

                                  foreach (System.Xml.Linq.XAttribute att in att2)
                                  {
                                      // A cell is bold only when its Column attribute has the
                                      // exact value "Column".
                                      if (att.Name == "Column" && att.Value == "Column")
                                      {
                                          text.FontAttributes = FontAttributes.Bold;
                                      }
                                  }

                                  if (iRow == 0)
                                  {
                                      ColumnDefinition cd = new ColumnDefinition();
                                      cd.Width = new GridLength(1, GridUnitType.Star);
                                      newGrid.ColumnDefinitions.Add(cd);
                                  }

                                  text.VerticalTextAlignment = TextAlignment.Center;
                                  text.HorizontalTextAlignment = TextAlignment.Start;
                                  text.HorizontalOptions = LayoutOptions.FillAndExpand;

                                  // XElement.Value joins all the text inside the td, including
                                  // text in nested elements.
                                  text.Text = el3.Value;
                                  vs.Children.Add(text);
                                  newGrid.Children.Add(vs);
                                  Grid.SetRow(vs, iRow);
                                  Grid.SetColumn(vs, iCol);
                                  iCol++;
                              }
                          }

                          iRow++;
                      }
                  }

                  mainPanel.Children.Add(newGrid);
                // Remeasures the scroll view so that it picks up the height of the newly added
                // grid.
                myscroll.InvalidateMeasure();
              }
          }
      }

      return true;
  }

  public clockreport(string szDateFrom, string szDateTo)
	{
    InitializeComponent();
    BrandPage();

    NavigationPage.SetHasNavigationBar(this, false);
    NavigationPage.SetHasBackButton(this, false);

    // The request goes out only when m_szUnit parses above zero. The date strings are concatenated
    // into the query unchanged.
    if (App.mp.Int32Parse(App.mp.m_szUnit) > 0)
    {
      App.mp.CallServerFunctionRetry(
        "AndroidClockingReportByStaffIDAndTotal?nID=" +
        App.mp.m_szUnit +"&from="+szDateFrom+"&to="+szDateTo,
        false, HandleReturn, HandleFail, true);
    }
    else
    {
      DisplayAlert("Warning",
      "An employee name is not attached to this user", "Close");
    }
  }

  public bool HandleFail(FailData fd)
  {
      // The alert is not awaited. The method returns true right after showing it.
      DisplayAlert("Communications Problem", "Server not found", "Close");
      return true;
  }

  private void Back_Tapped(object sender, EventArgs e)
  {
    // Pops this page off the navigation stack, returning to the page beneath it.
    Navigation.PopAsync();
  }


}
