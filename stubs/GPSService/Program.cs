// Stand-in for the two servers the app talks to and that can't be had here: the GPS web service
// (/GPSService/Service1.asmx/) and the registration service (/RegistrationService/Customer.asmx/).
// It does their work on a SQLite database seeded from seed.sql at each start, and speaks the
// app's protocol: AES-256-ECB with zero padding in uppercase hex, rows as "field:::field;;;".
using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace GPSService;

/// <summary>
/// Serves two form-posting endpoints from one in-memory SQLite database that Create fills by
/// running seed.sql, so its data lasts only as long as that WebApplication instance. Service1 calls
/// pick a handler by the route's function name while holding a lock on the shared connection, and
/// answer with the result encrypted as hex between ";;;" markers, or with 404 for an unknown name.
/// Query results travel as fields joined by ":::" with each row ended by ";;;", and an incoming
/// query is decrypted and has + outside single quotes turned into ||. Clocking needs a staff row
/// found by online ID and a site found by QR sensor or by site ID before it inserts; Report pairs
/// an In with an Out directly after it and sums the hours. GetTabletSetupEx answers unencrypted,
/// placing sixteen customer columns at fixed positions among forty fields.
/// </summary>
public static class Program
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The server, not yet started; --urls says where it listens.</summary>
    public static WebApplication Create(params string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        var db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        Execute(db, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.sql")));

        app.MapPost("/GPSService/Service1.asmx/{function}", async (string function, HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            string answer;
            lock (db)
            {
                answer = function switch
                {
                    "GetSQLDataIncludeProject" => Rows(Query(db, TSqlToSqlite(Decrypt(form["szSQL"])))),
                    "EditSQLDataIncludeProject" => EditSQLData(db, form),
                    "AndroidClockingIncludeProject" => AndroidClocking(db, form),
                    "AndroidClockingReportByStaffIDAndTotalIncludeProject" => Report(db, form),
                    _ => null
                };
            }
            return answer == null ? Results.NotFound() : Results.Text(";;;" + Encrypt(answer) + ";;;");
        });

        app.MapPost("/RegistrationService/Customer.asmx/GetTabletSetupEx", async (HttpRequest request) =>
        {
            IFormCollection form = await request.ReadFormAsync();
            List<object[]> found;
            lock (db)
            {
                found = Query(db, "select Server, Project, TimeOut, Method, Name, Colour, Image, PIN, FrontBack, InColour, OutColour, FrontImage, FrontText, TextColour, Product, ClockNotes from Customers where ID=$id", ("$id", form["ID"].ToString()));
            }
            if (found.Count == 0)
                return Results.Text(";;;;;;");
            // The field numbers that the app's import reads.
            int[] at = { 0, 1, 2, 3, 4, 5, 6, 10, 11, 12, 13, 14, 15, 22, 36, 39 };
            var fields = new string[40];
            Array.Fill(fields, "");
            for (int n = 0; n < at.Length; n++)
                fields[at[n]] = Convert.ToString(found[0][n], CultureInfo.InvariantCulture);
            return Results.Text(";;;" + string.Join(":::", fields) + ";;;");
        });
        return app;
    }

    static string EditSQLData(SqliteConnection db, IFormCollection form)
    {
        string table = "TEMPLATE_" + int.Parse(form["TID"]);
        var columns = Query(db, "select name from pragma_table_info($table)", ("$table", table)).Select(r => (string)r[0]).ToList();
        int changed = 0;
        foreach (string pair in Decrypt(form["szSQL"]).Split(";;;", StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split(":::");
            string column = columns.FirstOrDefault(c => string.Equals(c, parts[0], StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No column " + parts[0] + " in " + table);
            changed += Execute(db, "update " + table + " set " + column + "=$value where DOC_ID=$id", ("$value", parts[1]), ("$id", form["DID"].ToString()));
        }
        return changed + ";;;";
    }

    static string AndroidClocking(SqliteConnection db, IFormCollection form)
    {
        var staff = Query(db, "select DOC_ID from TEMPLATE_1006 where CARERSOnlineID=$id and ifnull(CARERSFORMERRESIDENT, 0)<>1", ("$id", form["nID"].ToString()));
        if (staff.Count == 0)
            return "Staff ID not recognised;;;";
        string qr = form["szQR"];
        var site = qr != ""
            ? Query(db, "select a1.DOC_ID, a1.CAREROOMSNAME from TEMPLATE_1005 as a1, TEMPLATE_40030 as a2 where a1.DOC_ID=a2.InternalAreasRefID and a2.InternalAreasSensor=$qr", ("$qr", qr))
            : Query(db, "select DOC_ID, CAREROOMSNAME from TEMPLATE_1005 where DOC_ID=$site", ("$site", form["nSite"].ToString()));
        if (site.Count == 0)
            return "Site not recognised;;;";
        Execute(db, "insert into Clockings (StaffID, SiteID, Dirn, ClockTime, Notes, Task, WorkArea, Unit, QR) values ($staff, $site, $dirn, $time, $notes, $task, $area, $unit, $qr)",
            ("$staff", staff[0][0]), ("$site", site[0][0]), ("$dirn", form["szDirn"].ToString()), ("$time", form["dtClock"].ToString()), ("$notes", form["szNotes"].ToString()),
            ("$task", form["nTask"].ToString()), ("$area", form["nWorkArea"].ToString()), ("$unit", form["nUnit"].ToString()), ("$qr", qr));
        return (form["szDirn"] == "Out" ? "Clocked Out at " : "Clocked In at ") + site[0][1] + ";;;";
    }

    /// <summary>A row a visit (an In with the next Out) and a last row with the total hours.</summary>
    static string Report(SqliteConnection db, IFormCollection form)
    {
        var clockings = Query(db, "select c.ID, c.Dirn, c.ClockTime, r.CAREROOMSNAME from Clockings as c, TEMPLATE_1006 as s, TEMPLATE_1005 as r where c.StaffID=s.DOC_ID and c.SiteID=r.DOC_ID and s.CARERSOnlineID=$id and c.ClockTime between $from and $to order by c.ClockTime, c.ID",
            ("$id", form["nID"].ToString()), ("$from", form["from"].ToString()), ("$to", form["to"].ToString()));
        var html = new StringBuilder("<body><table><tr>");
        foreach (string heading in new[] { "Date", "Site", "In", "Out", "Hours" })
            html.Append("<td Column=\"Column\">" + heading + "</td>");
        html.Append("</tr>");
        double total = 0;
        for (int n = 0; n < clockings.Count; n++)
        {
            object[] c = clockings[n];
            DateTime time = DateTime.Parse((string)c[2], CultureInfo.InvariantCulture);
            object[] next = n + 1 < clockings.Count ? clockings[n + 1] : null;
            string inTime = "", outTime = time.ToString("HH:mm"), hours = "";
            if ((string)c[1] == "In")
            {
                inTime = outTime;
                outTime = "";
                if (next != null && (string)next[1] == "Out")
                {
                    double spent = (DateTime.Parse((string)next[2], CultureInfo.InvariantCulture) - time).TotalHours;
                    total += spent;
                    outTime = DateTime.Parse((string)next[2], CultureInfo.InvariantCulture).ToString("HH:mm");
                    hours = spent.ToString("0.00", CultureInfo.InvariantCulture);
                    n++;
                }
            }
            html.Append("<tr ID=\"" + c[0] + "\"><td>" + time.ToString("yyyy-MM-dd") + "</td><td>" + SecurityElement.Escape((string)c[3]) + "</td><td>" + inTime + "</td><td>" + outTime + "</td><td>" + hours + "</td></tr>");
        }
        html.Append("<tr><td>Total</td><td></td><td></td><td></td><td>" + total.ToString("0.00", CultureInfo.InvariantCulture) + "</td></tr></table></body>");
        return html.ToString();
    }

    static string Rows(List<object[]> rows) =>
        string.Concat(rows.Select(r => string.Join(":::", r.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))) + ";;;"));

    /// <summary>T-SQL joins strings with +, SQLite with ||: rewritten outside quotes.</summary>
    public static string TSqlToSqlite(string sql)
    {
        var result = new StringBuilder();
        bool quoted = false;
        foreach (char c in sql)
        {
            if (c == '\'')
                quoted = !quoted;
            result.Append(c == '+' && !quoted ? "||" : c.ToString());
        }
        return result.ToString();
    }

    static List<object[]> Query(SqliteConnection db, string sql, params (string, object)[] values)
    {
        using SqliteCommand command = Command(db, sql, values);
        using SqliteDataReader reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (int n = 0; n < row.Length; n++)
                row[n] = reader.IsDBNull(n) ? "" : reader.GetValue(n);
            rows.Add(row);
        }
        return rows;
    }

    static int Execute(SqliteConnection db, string sql, params (string, object)[] values)
    {
        using SqliteCommand command = Command(db, sql, values);
        return command.ExecuteNonQuery();
    }

    static SqliteCommand Command(SqliteConnection db, string sql, (string, object)[] values)
    {
        SqliteCommand command = db.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in values)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    // The key that the app holds (App.Encrypt and App.Decrypt).
    static readonly byte[] Key = Encoding.UTF8.GetBytes("YOUR_32_BYTE_AES_KEY_PLACEHOLDER");

    public static string Encrypt(string text)
    {
        using Aes aes = Aes.Create();
        aes.Key = Key;
        return Convert.ToHexString(aes.EncryptEcb(Encoding.UTF8.GetBytes(text), PaddingMode.Zeros));
    }

    public static string Decrypt(string hex)
    {
        using Aes aes = Aes.Create();
        aes.Key = Key;
        // The app writes each character as one byte.
        return Encoding.Latin1.GetString(aes.DecryptEcb(Convert.FromHexString(hex), PaddingMode.Zeros)).TrimEnd('\0');
    }
}
