using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using CRM_SDK;
using FetchIT.Core.DatabaseModels;
using FetchIT.Core.Settings;
using Microsoft.Extensions.Configuration;
using Xunit;

public class ImpromedTests
{
    static IClientFetch Fetch()
    {
        var fetch = BackEnd.Program.Create<IClientFetch>(Assembly.Load("Impromed"));
        fetch.Setup(new FetchClientSettings());
        return fetch;
    }

    [Fact]
    public void FetchWithoutIdOpensNoClient()
    {
        // An empty ID is expected to give default_client, not a process check result.
        Assert.Equal(CRMOpeningResult.default_client, Fetch().FetchClient(new PhoneClient { ClientId = "" }));
    }

    [Fact]
    public void FetchesFindNoProgramHere()
    {
        // Both fetches expect process_not_running from the Impromed set of names rather than
        // CrmNotRunning.
        Assert.Equal(CRMOpeningResult.process_not_running, Fetch().FetchClient(new PhoneClient { ClientId = "1001" }));
        Assert.Equal(CRMOpeningResult.process_not_running, Fetch().FetchUnknownClient(new IncomingCallMQTT()));
    }

    /// <summary>Needs the SQL Server stand-in (stubs/SqlServer), which .ci/run starts, at Impromed__Server.</summary>
    [Fact]
    public void SyncMapsPhoneFieldsOfClientsNotDeleted()
    {
        var settings = new Dictionary<string, string>
        {
            ["Impromed:Server"] = Environment.GetEnvironmentVariable("Impromed__Server") ?? "127.0.0.1,14330",
            ["Impromed:Database"] = "Impromed",
            ["Impromed:Username"] = "backend",
            ["Impromed:Password"] = "backend",
        };
        var builder = new SqlConnectionStringBuilder { DataSource = settings["Impromed:Server"], InitialCatalog = settings["Impromed:Database"], UserID = settings["Impromed:Username"], Password = settings["Impromed:Password"] };
        using (var conn = new SqlConnection(builder.ConnectionString))
        {
            conn.Open();
            // Dropping and recreating both tables keeps rows from an earlier run out of this one.
            new SqlCommand("DROP TABLE IF EXISTS FIELD_DEFINITIONS; DROP TABLE IF EXISTS Clients; " +
                "CREATE TABLE FIELD_DEFINITIONS (TABLE_NAME NVARCHAR(30), FIELD_NAME NVARCHAR(30), USER_DEFINED_FIELD_NAME NVARCHAR(30)); " +
                "CREATE TABLE Clients (Client_Account_ID NVARCHAR(20), First_Name NVARCHAR(30), Last_name NVARCHAR(30), PHONE_1 NVARCHAR(30), PHONE_2 NVARCHAR(30), " +
                "PHONE_3 NVARCHAR(30), PHONE_4 NVARCHAR(30), PHONE_5 NVARCHAR(30), PHONE_6 NVARCHAR(30), FAX NVARCHAR(30), Deleted BIT)", conn).ExecuteNonQuery();
            foreach (var field in new[] { ("CLIENTS", "PHONE_1", "Home Phone"), ("CLIENTS", "PHONE_2", "Spouse Cell"), ("CLIENTS", "PHONE_3", "Work"), ("CLIENTS", "PHONE_4", "Cell"),
                ("CLIENTS", "PHONE_5", "Pager"), ("CLIENTS", "PHONE_6", "Other"), ("CLIENTS", "FAX", "Fax"), ("CLIENTS", "EMAIL", "Email"), ("PATIENTS", "PHONE_7", "Phone") })
            {
                var insert = new SqlCommand("INSERT INTO FIELD_DEFINITIONS VALUES (@table, @field, @name)", conn);
                insert.Parameters.AddWithValue("@table", field.Item1);
                insert.Parameters.AddWithValue("@field", field.Item2);
                insert.Parameters.AddWithValue("@name", field.Item3);
                insert.ExecuteNonQuery();
            }
            // Row traces: " 1001 " is expected back trimmed as "1001"; 1002 with Deleted false and
            // 1001 with Deleted NULL are kept; 1003 with Deleted true and the whitespace-only ID
            // are left out.
            foreach (var row in new object[][]
            {
                new object[] { " 1001 ", "Ann", "Lee", "555-123-4567 ext 12", "5552223333", "(555) 333-4444", "555.444.5555", "555 555 5555", "555-666-7777", "555-777-8888", DBNull.Value },
                new object[] { "1002", "Bo", "Ray", "", "", "", "", "", "", "", false },
                new object[] { "1003", "Cy", "Gone", "555-123-4567", "", "", "", "", "", "", true },
                new object[] { "  ", "No", "Id", "555-123-4567", "", "", "", "", "", "", DBNull.Value },
            })
            {
                var insert = new SqlCommand("INSERT INTO Clients VALUES (@id, @first, @last, @p1, @p2, @p3, @p4, @p5, @p6, @fax, @deleted)", conn);
                var names = new[] { "@id", "@first", "@last", "@p1", "@p2", "@p3", "@p4", "@p5", "@p6", "@fax", "@deleted" };
                for (var i = 0; i < names.Length; i++)
                    insert.Parameters.AddWithValue(names[i], row[i]);
                insert.ExecuteNonQuery();
            }
        }
        var sync = BackEnd.Program.Create<IClientSync>(Assembly.Load("Impromed"));
        sync.SetupConfiguration(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        sync.SetupLogger(new ListLogger());

        // Sorted by ID, so the asserts don't rely on the order the sync returns.
        var clients = sync.RunSync().OrderBy(c => c.ClientId).ToList();

        Assert.Equal(new[] { "1001", "1002" }, clients.Select(c => c.ClientId));
        var ann = clients[0];
        // Expected pairing by label: Home Phone (PHONE_1) to HomePhone with its extension gone,
        // Spouse Cell to CellPhone2, Work to WorkPhone, Cell to CellPhone, Fax to FaxNo, Other
        // (PHONE_6) to USERDEF1 and Pager (PHONE_5) to USERDEF2, each in national form, e.g.
        // 5552223333 becomes (555) 222-3333.
        Assert.Equal(("Ann", "Lee", "(555) 123-4567", "(555) 222-3333", "(555) 333-4444", "(555) 444-5555", "(555) 777-8888", "(555) 666-7777", "(555) 555-5555"),
            (ann.FirstName, ann.LastName, ann.HomePhone, ann.CellPhone2, ann.WorkPhone, ann.CellPhone, ann.FaxNo, ann.USERDEF1, ann.USERDEF2));
        // Bo's empty PHONE_1 is expected as an empty string, not null.
        Assert.Equal("", clients[1].HomePhone);
        // A periodic sync runs again on the same instance and gets each client once.
        Assert.Equal(new[] { "1001", "1002" }, sync.RunSync().Select(c => c.ClientId).OrderBy(id => id));
    }
}
