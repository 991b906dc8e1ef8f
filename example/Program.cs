// The library's short example: how a caller joins its classes. Start the SQL Server stand-in first (README).
using System;
using System.Configuration;
using System.Data;
using FenviVo.DataBases;
using FenviVo.LOG;
using FenviVo.Utility;

/// <summary>
/// Adds nothing to its base class; the example only needs an instance of it to read the mail
/// settings from the configuration.
/// </summary>
class MailSettings : clsConfigReaderWithEMailSettings { }

static class Program
{
    static void Main()
    {
        var settings = ConfigurationManager.AppSettings;
        // Each value comes from the appSettings section of the configuration file; a missing key
        // gives null, and the password's Length on the next line would then throw.
        String server = settings["DataBaseServer"], catalog = settings["CatalogName"], user = settings["UserID"], password = settings["Password"];
        // The password is printed as one asterisk per character, so a six-character password shows
        // as ******.
        Console.WriteLine("SQL Server: " + server + ", catalog " + catalog + ", user " + user + ", password " + new String('*', password.Length));
        var mail = new MailSettings();
        Console.WriteLine("Mail: " + mail.ServerAddress + ":" + mail.Portnumber + ", SSL " + mail.enableSSL + ", from " + mail.EMailFrom + ", password " + new String('*', mail.Password.Length));

        // One-shot: each call opens, commits and closes its own connection.
        var oneShot = new MicrosoftSQLServerAccess(server, catalog, user, password);
        // TestConnection gives an empty string when the connection works; otherwise it gives the
        // failure message followed by its stack trace, as the tests check.
        Console.WriteLine("TestConnection: \"" + oneShot.TestConnection() + "\"");
        // Dropping the table first lets the example run again on the same catalog and start from
        // an empty table.
        oneShot.ExecuteSQLNoneQuery(new[] {
            new MicrosoftSQLServerCommand("DROP TABLE IF EXISTS Orders"),
            new MicrosoftSQLServerCommand("CREATE TABLE Orders (Id INT, Item NVARCHAR(50), Price DECIMAL(18,2), Paid BIT, Ordered DATETIME)") });
        Console.WriteLine("One-shot insert: " + oneShot.ExecuteSQLNoneQuery(Insert(1, "Tea", 3.50m, true)) + " row");

        // Continuous: one connection for every call until Dispose; each write commits at once.
        using (var continuous = new ContinuousMicrosoftSQLServerAccess(server, catalog, user, password))
        {
            Console.WriteLine("Continuous insert: " + continuous.ExecuteSQLNoneQuery(new[] { Insert(2, "Coffee", 4.20m, false) }) + " row");

            // Manual commit: writes stay pending until Commit; RollBack discards them.
            using (var manual = new ContinuousSQLServerAccess_ManualCommit(server, catalog, user, password))
            {
                manual.ExecuteSQLNoneQuery(Insert(3, "Cake", 5.00m, true));
                manual.Commit();
                // Row 4 stays pending on this connection until RollBack discards it, so only rows
                // 1 to 3 remain committed.
                manual.ExecuteSQLNoneQuery(Insert(4, "Rolled back", 9.99m, false));
                manual.RollBack();
            }

            // With a minimum price of 0, every remaining order passes, so the table lists Ids 1, 2
            // and 3 in that order.
            var query = new MicrosoftSQLServerCommand("SELECT Id, Item, Price, Paid, Ordered FROM Orders WHERE Price > @MinPrice ORDER BY Id");
            query.AddParameter("@MinPrice", 0);
            DataTable orders = continuous.ExecuteQuery(query, "Orders");
            Console.WriteLine("Table " + orders.TableName + ":");
            foreach (DataRow row in orders.Rows)
            {
                Console.WriteLine("  " + String.Join(" | ", row.ItemArray));
            }
        }

        Console.WriteLine("PadLeftFitBytes(\"42\", 6, '0'): " + StringAccess.PadLeftFitBytes("42", 6, '0'));
        NormalTextLog.Normal("The example wrote and read its orders.");
        NormalTextLog.ErrorOccur("An example error line.", "Program.Main");
        // Prints a path built from the application folder and today's date in yyyyMMdd form.
        Console.WriteLine("Log file: " + AppDomain.CurrentDomain.BaseDirectory + "LOG/LOG" + DateTime.Now.ToString("yyyyMMdd") + ".LOG");
    }

    /// <summary>
    /// The values go in as parameters rather than as SQL text, and every row gets the same fixed
    /// order time.
    /// </summary>
    static MicrosoftSQLServerCommand Insert(Int32 id, String item, Decimal price, Boolean paid)
    {
        var command = new MicrosoftSQLServerCommand("INSERT INTO Orders (Id, Item, Price, Paid, Ordered) VALUES (@Id, @Item, @Price, @Paid, @Ordered)");
        command.AddParameter("@Id", id);
        command.AddParameter("@Item", item);
        command.AddParameter("@Price", price);
        command.AddParameter("@Paid", paid);
        command.AddParameter("@Ordered", new DateTime(2026, 12, 13, 10, 30, 0));
        return command;
    }
}
