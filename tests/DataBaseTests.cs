using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using FenviVo.DataBases;
using Xunit;

/// <summary>
/// This ties the class to SqlServerCollection, so xUnit creates a single StandIn for it and runs
/// its tests one after another rather than in parallel.
/// </summary>
[Collection("SQL Server")]
public class DataBaseTests
{
    readonly StandIn standIn;

    public DataBaseTests(StandIn standIn)
    {
        this.standIn = standIn;
    }

    /// <summary>
    /// The password can be overridden so that a test can try a wrong login.
    /// </summary>
    MicrosoftSQLServerAccess OneShot(String password = StandIn.Password)
    {
        return new MicrosoftSQLServerAccess(standIn.Server, StandIn.Catalog, StandIn.User, password);
    }

    ContinuousMicrosoftSQLServerAccess Continuous()
    {
        return new ContinuousMicrosoftSQLServerAccess(standIn.Server, StandIn.Catalog, StandIn.User, StandIn.Password);
    }

    String ConnectionString(String password)
    {
        return "Data Source=" + standIn.Server + ";Initial Catalog=" + StandIn.Catalog + ";User ID=" + StandIn.User + ";Password=" + password;
    }

    ContinuousSQLServerAccess_ManualCommit ManualCommit()
    {
        return new ContinuousSQLServerAccess_ManualCommit(standIn.Server, StandIn.Catalog, StandIn.User, StandIn.Password);
    }

    String NewTable(String name)
    {
        OneShot().ExecuteSQLNoneQuery(new MicrosoftSQLServerCommand("CREATE TABLE " + name + " (Id INT)"));
        return name;
    }

    static MicrosoftSQLServerCommand Insert(String table, Int32 id)
    {
        var command = new MicrosoftSQLServerCommand("INSERT INTO " + table + " (Id) VALUES (@Id)");
        command.AddParameter("@Id", id);
        return command;
    }

    static MicrosoftSQLServerCommand CountOf(String table)
    {
        return new MicrosoftSQLServerCommand("SELECT COUNT(*) AS N FROM " + table);
    }

    /// <summary>
    /// Counts the committed rows, as another connection sees them.
    /// </summary>
    Int32 CommittedRows(String table)
    {
        // A fresh connection sees only committed rows, even while a manual-commit connection holds
        // a transaction open.
        using (var access = Continuous())
        {
            return (Int32)access.ExecuteQuery(CountOf(table)).Rows[0]["N"];
        }
    }

    /// <summary>
    /// Runs a constructor that fails on an object the test keeps, so its FailToConnectToDataBaseReason can be read.
    /// </summary>
    static void AssertConstructorKeepsReason(Type type, params Object[] arguments)
    {
        // GetUninitializedObject allocates the object without running any constructor. Invoke with
        // that object then runs the constructor on it, so the object outlives the throw.
        // Reflection wraps the thrown exception in TargetInvocationException.
        var access = (DataBaseAccessBase)FormatterServices.GetUninitializedObject(type);
        // Picks the constructor with one String parameter per argument: four for server, catalog,
        // user and password, or one for a connection string.
        var constructor = type.GetConstructor(arguments.Select(a => typeof(String)).ToArray());
        var thrown = Assert.Throws<TargetInvocationException>(() => constructor.Invoke(access, arguments));
        Assert.IsType<SqlException>(thrown.InnerException);
        // The kept reason must begin with the exception's message followed directly by
        // "[StackTrace]".
        Assert.StartsWith(thrown.InnerException.Message + "[StackTrace]", access.FailToConnectToDataBaseReason);
    }

    [Fact]
    public void OneShotWritesCommitAndReturnTheRowsAffected()
    {
        var access = OneShot();
        Assert.Equal("", access.TestConnection());
        String table = NewTable("OneShot");
        Assert.Equal(1, access.ExecuteSQLNoneQuery(Insert(table, 1)));
        // The array overload returns the sum over its commands, 1 + 1 = 2, and with the first
        // insert the table holds 3 committed rows.
        Assert.Equal(2, access.ExecuteSQLNoneQuery(new[] { Insert(table, 2), Insert(table, 3) }));
        Assert.Equal(3, CommittedRows(table));
    }

    [Fact]
    public void OneShotArrayWithAFailingElementRollsBackWhole()
    {
        String table = NewTable("OneShotRollBack");
        var failing = new MicrosoftSQLServerCommand("INSERT INTO NoSuchTable (Id) VALUES (1)");
        var thrown = Assert.Throws<SqlException>(() => OneShot().ExecuteSQLNoneQuery(new[] { Insert(table, 1), failing }));
        Assert.Contains("no such table", thrown.Message);
        Assert.Equal(0, CommittedRows(table));
    }

    [Fact]
    public void OneShotCallsAfterASuccessfulOneGiveTheirOwnConnectionError()
    {
        var own = new StandIn();
        var access = new MicrosoftSQLServerAccess(own.Server, StandIn.Catalog, StandIn.User, StandIn.Password);
        access.ExecuteSQLNoneQuery(new MicrosoftSQLServerCommand("CREATE TABLE Gone (Id INT)"));
        own.Dispose();
        Assert.Throws<SqlException>(() => access.ExecuteSQLNoneQuery(Insert("Gone", 1)));
        Assert.Throws<SqlException>(() => access.ExecuteSQLNoneQuery(new[] { Insert("Gone", 2) }));
    }

    [Fact]
    public void ConnectionFailuresGiveTheirReason()
    {
        // FreePort returns a port that was just released, so nothing should be listening on it.
        // TestConnection then returns the reason as text instead of throwing.
        String nothingListening = "127.0.0.1," + StandIn.FreePort();
        Assert.Contains("[StackTrace]", new MicrosoftSQLServerAccess(nothingListening, StandIn.Catalog, StandIn.User, StandIn.Password).TestConnection());
        Assert.StartsWith("Login failed for user 'sa'.", OneShot("wrong").TestConnection());

        AssertConstructorKeepsReason(typeof(ContinuousMicrosoftSQLServerAccess), nothingListening, StandIn.Catalog, StandIn.User, StandIn.Password);
        AssertConstructorKeepsReason(typeof(ContinuousSQLServerAccess_ManualCommit), ConnectionString("wrong"));
    }

    [Fact]
    public void ContinuousAccessServesAnyCallsInAnyOrderOnOneConnection()
    {
        String table = NewTable("Continuous");
        var select = new MicrosoftSQLServerCommand("SELECT Id FROM " + table + " ORDER BY Id");
        var access = new ContinuousMicrosoftSQLServerAccess(ConnectionString(StandIn.Password));
        Assert.Equal(2, access.ExecuteSQLNoneQuery(new[] { Insert(table, 1), Insert(table, 2) }));
        // The List overload runs on the same connection; its count is not checked here.
        access.ExecuteSQLNoneQuery(new List<MicrosoftSQLServerCommand> { Insert(table, 3) });
        Assert.Equal(1, access.ExecuteSQLNoneQuery(Insert(table, 4)));
        Assert.Equal(4, CommittedRows(table));

        DataTable numbers = access.ExecuteQuery(select, "Numbers");
        Assert.Equal("Numbers", numbers.TableName);
        Assert.Equal(new Object[] { 1, 2, 3, 4 }, numbers.Rows.Cast<DataRow>().Select(row => row["Id"]));

        // The set starts as null and is created by the first call; a second table named "First" is
        // refused with ArgumentException.
        DataSet set = null;
        access.ExecuteQuery(select, ref set, "First");
        access.ExecuteQuery(CountOf(table), ref set, "Second");
        Assert.Equal(4, set.Tables["First"].Rows.Count);
        Assert.Equal(4, set.Tables["Second"].Rows[0]["N"]);
        Assert.Throws<ArgumentException>(() => access.ExecuteQuery(select, ref set, "First"));

        access.Dispose();
        Assert.Throws<InvalidOperationException>(() => access.ExecuteQuery(select));
    }

    [Fact]
    public void ManualCommitKeepsWritesPendingUntilCommitOrRollBack()
    {
        String table = NewTable("ManualCommit");
        using (var access = ManualCommit())
        {
            access.ExecuteSQLNoneQuery(Insert(table, 1));
            Assert.Equal(2, access.ExecuteSQLNoneQuery(new[] { Insert(table, 2), Insert(table, 3) }));
            access.ExecuteSQLNoneQuery(new List<MicrosoftSQLServerCommand> { Insert(table, 4) });
            // The manual-commit connection counts its own 4 pending rows, while a separate
            // connection counts none.
            Assert.Equal(4, access.ExecuteQuery(CountOf(table)).Rows[0]["N"]);
            Assert.Equal(0, CommittedRows(table));

            access.Commit();
            Assert.Equal(4, CommittedRows(table));

            access.ExecuteSQLNoneQuery(Insert(table, 5));
            access.RollBack();
            // Row 5 was rolled back and row 6 is pending, so this connection sees 4 + 1 = 5 rows.
            // Leaving the using block without Commit discards row 6, so 4 rows stay committed.
            access.ExecuteSQLNoneQuery(Insert(table, 6));
            DataSet set = null;
            access.ExecuteQuery(CountOf(table), ref set, "Pending");
            Assert.Equal(5, set.Tables["Pending"].Rows[0]["N"]);
        }
        Assert.Equal(4, CommittedRows(table));
    }

    [Fact]
    public void ManualCommitRollsBackAFailedFirstWriteAndGoesOn()
    {
        String table = NewTable("ManualCommitFailure");
        var failing = new MicrosoftSQLServerCommand("INSERT INTO NoSuchTable (Id) VALUES (1)");
        using (var access = ManualCommit())
        {
            Assert.Throws<SqlException>(() => access.ExecuteSQLNoneQuery(failing));
            // After RollBack the same connection goes on working. Only rows 1 and 3 are committed,
            // which gives the final count of 2.
            access.RollBack();
            Assert.Equal(1, access.ExecuteSQLNoneQuery(Insert(table, 1)));
            access.Commit();
            // A List whose later command fails leaves its earlier writes pending for RollBack.
            Assert.Throws<SqlException>(() => access.ExecuteSQLNoneQuery(new List<MicrosoftSQLServerCommand> { Insert(table, 2), failing }));
            access.RollBack();
            Assert.Equal(1, access.ExecuteSQLNoneQuery(Insert(table, 3)));
            access.Commit();
        }
        Assert.Equal(2, CommittedRows(table));
    }

    [Fact]
    public void CommandPackValuesReachTheServerAsParameters()
    {
        OneShot().ExecuteSQLNoneQuery(new MicrosoftSQLServerCommand(
            "CREATE TABLE AllTypes (Text NVARCHAR(50), Whole INT, Big BIGINT, Flag BIT, Ratio FLOAT, Amount DECIMAL(18,2), Moment DATETIME, Missing NVARCHAR(10))"));
        var names = new[] { "Text", "Whole", "Big", "Flag", "Ratio", "Amount", "Moment", "Missing" };
        var values = new Object[] { "O'Brien 中文", 42, 9007199254740993L, true, 1.25, 12.34m, new DateTime(2026, 12, 13, 10, 30, 15), DBNull.Value };
        var insert = new MicrosoftSQLServerCommand("INSERT INTO AllTypes VALUES (" + String.Join(", ", names.Select(name => "@" + name)) + ")");
        for (Int32 i = 0; i < names.Length; i++)
        {
            insert.AddParameter("@" + names[i], values[i]);
        }
        Assert.Equal(1, OneShot().ExecuteSQLNoneQuery(insert));
        // A null value reaches the server as NULL, through the command pack and through the one-shot array's own loop.
        var unset = new MicrosoftSQLServerCommand("UPDATE AllTypes SET Missing = @Missing");
        unset.AddParameter("@Missing", null);
        Assert.Equal(1, OneShot().ExecuteSQLNoneQuery(unset));
        Assert.Equal(1, OneShot().ExecuteSQLNoneQuery(new[] { unset }));

        var select = new MicrosoftSQLServerCommand("SELECT * FROM AllTypes WHERE Text = @Text");
        select.AddParameter("@Text", "O'Brien 中文");
        using (var access = Continuous())
        {
            // ItemArray must match value for value, so each column has to come back as the same
            // .NET type it was sent as, for example Int32 rather than Int64, and the missing value
            // as DBNull.
            Assert.Equal(values, access.ExecuteQuery(select).Rows[0].ItemArray);
        }
        // A parameter's ToString joins its name and value as "Name:…,Value:…".
        Assert.Equal("Name:@Text,Value:O'Brien 中文", select.CommandParameters[0].ToString());
    }
}
