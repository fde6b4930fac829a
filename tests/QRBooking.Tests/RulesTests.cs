/*
 * Checks App helpers and the clock report without a server. Replies are split into rows ending in
 * ";;;" and fields separated by ":::". App's Encrypt and Decrypt must round-trip with
 * GPSService.Program's counterparts in both directions. clockreport.HandleReturn must turn an HTML
 * table into a Grid and collect the row IDs.
 */
using System.Reflection;
using QRBooking.Views;
using Xunit;

namespace QRBooking.Tests;

public class RulesTests
{
    [Fact]
    public void ReturnedRowsAreSplitIntoFieldsByTheFirstRowsCount()
    {
        App app = Start.App(new());

        // The first row has three fields, so every row gets three slots: "d:::e" fills two and
        // leaves the third null, and the trailing "no terminator" is dropped because no ";;;"
        // follows it.
        string[][] rows = app.getReturnedRows("a:::b:::c;;;d:::e;;;no terminator");

        Assert.Equal(new[] { new[] { "a", "b", "c" }, new[] { "d", "e", null } }, rows);
        Start.InCulture("th-TH", () => Assert.Equal(rows, app.getReturnedRows("a:::b:::c;;;d:::e;;;no terminator")));
        // Empty input gives no rows, while a lone ";;;" gives one row holding a single empty
        // field.
        Assert.Empty(app.getReturnedRows(""));
        Assert.Equal(new[] { "" }, Assert.Single(app.getReturnedRows(";;;")));
    }

    [Fact]
    public void EncryptAndDecryptSpeakTheServersScheme()
    {
        App app = Start.App(new());
        string block = new string('x', 32);

        // App.Encrypt's output is expected to be uppercase hexadecimal only.
        Assert.Matches("^[0-9A-F]+$", App.Encrypt("select 1"));
        Assert.Equal(block, GPSService.Program.Decrypt(App.Encrypt(block)));
        Assert.Equal("select a + ' - ' + b", GPSService.Program.Decrypt(App.Encrypt("select a + ' - ' + b")));
        // The text decrypted by App can carry trailing NUL padding, hence the TrimEnd; the é must
        // survive the round trip.
        Assert.Equal("Café Royal;;;", app.Decrypt(GPSService.Program.Encrypt("Café Royal;;;")).TrimEnd('\0'));
    }

    [Fact]
    public void ClockReportDrawsEachTableAndGathersTheRowIDs()
    {
        Start.App(new());
        var report = new clockreport();
        var panel = report.FindByName<StackLayout>("mainPanel");

        // Cells with a Column attribute are headers, and each data row carries an ID attribute;
        // the NUL characters at the end must not stop the parse.
        report.HandleReturn("<body><table><tr><td Column=\"Column\">Date</td><td Column=\"Column\">Hours</td></tr><tr ID=\"4\"><td>2026-01-01</td><td>1.00</td></tr>"
            + "<tr ID=\"9\"><td>2026-01-02</td><td>2.00</td></tr></table></body>\0\0");

        Grid grid = Assert.IsType<Grid>(Assert.Single(panel.Children));
        // One header row and two data rows give three grid rows, and the two cells per row give
        // two columns.
        Assert.Equal((3, 2), (grid.RowDefinitions.Count, grid.ColumnDefinitions.Count));
        List<Label> cells = grid.GetVisualTreeDescendants().OfType<Label>().ToList();
        Assert.Equal(new[] { "Date", "Hours", "2026-01-01", "1.00", "2026-01-02", "2.00" }, cells.Select(l => l.Text));
        // cells[1] is the header "Hours", which is bold, and cells[2] is the data cell
        // "2026-01-01", which is not.
        Assert.Equal((FontAttributes.Bold, FontAttributes.None), (cells[1].FontAttributes, cells[2].FontAttributes));
        // Each label sits inside a parent that is placed on the grid, so "1.00" reports row 1 and
        // column 1 through its parent.
        Assert.Equal((1, 1), (Grid.GetRow((BindableObject)cells[3].Parent), Grid.GetColumn((BindableObject)cells[3].Parent)));
        // The private IDs field holds the row IDs joined by commas in table order.
        Assert.Equal("4,9", typeof(clockreport).GetField("IDs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(report));

        // A table with no rows leaves the grid that is already there in place.
        report.HandleReturn("<body><table>");
        Assert.Same(grid, Assert.Single(panel.Children));
    }
}
