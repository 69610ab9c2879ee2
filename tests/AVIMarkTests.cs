/*
 * Checks the AVIMark connector through the host's Create. The sync fact writes a client file of
 * two 512-byte records and a phrase file into a fresh temp folder, compares the parsed clients,
 * and then checks that both files are released, also when the phrase file is missing and the sync
 * throws. Other facts cover an empty path and fetches where the program is not running; ListLogger
 * captures what is logged.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using CRM_SDK;
using FetchIT.Core.DatabaseModels;
using FetchIT.Core.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Xunit;

public class AVIMarkTests
{
    static IClientSync Sync(string path, ILogger logger)
    {
        var sync = BackEnd.Program.Create<IClientSync>(Assembly.Load("AVIMark"));
        sync.SetupConfiguration(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["AVIMark:Path"] = path }).Build());
        sync.SetupLogger(logger);
        return sync;
    }

    /// <summary>
    /// Writes a length byte followed by the ASCII bytes at offset, the layout used for every text
    /// in the fixture, so text must stay under 256 characters.
    /// </summary>
    static void Text(byte[] record, int offset, string text)
    {
        record[offset] = (byte)text.Length;
        Encoding.ASCII.GetBytes(text, 0, text.Length, record, offset + 1);
    }

    [Fact]
    public void SyncReadsEveryRecordWithItsPhrases()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var first = new byte[512];
        Text(first, 50, "Smith");
        // The number is split into area code at 163 and the rest at 167; the expected Phone
        // "5551234567" joins the two with the dash dropped.
        Text(first, 163, "555");
        Text(first, 167, "123-4567");
        Text(first, 176, "Ann");
        Text(first, 201, "555-222-3333");
        Text(first, 311, "555-444-5555");
        // The values 2 here and 15 at 439 in the second record sit one past the phrase file's
        // length bytes at 1 and 14, and the expected CellPhone and SpouseCell are those two
        // phrases with the dashes dropped.
        BitConverter.GetBytes(2u).CopyTo(first, 397);
        var second = new byte[512];
        Text(second, 50, "Lee");
        Text(second, 176, "Bo");
        BitConverter.GetBytes(1u).CopyTo(second, 397);
        BitConverter.GetBytes(15u).CopyTo(second, 439);
        var phrases = new byte[27];
        Text(phrases, 1, "555-666-7777");
        Text(phrases, 14, "555-888-9999");
        // The records go in back to back; the first is expected back as client "1" and the second
        // as "2".
        File.WriteAllBytes(Path.Combine(folder, "Client.V2$"), new[] { first, second }.SelectMany(r => r).ToArray());
        File.WriteAllBytes(Path.Combine(folder, "Phrase.V2$"), phrases);

        var clients = Sync(folder, new ListLogger()).RunSync();

        Assert.Equal(2, clients.Count);
        Assert.Equal(("1", "Ann", "Smith", "5551234567", "5552223333", "5554445555", "5556667777", ""),
            (clients[0].ClientId, clients[0].FirstName, clients[0].LastName, clients[0].Phone, clients[0].WorkPhone, clients[0].FaxNo, clients[0].CellPhone, clients[0].SpouseCell));
        Assert.Equal(("2", "Bo", "Lee", "", "", "5558889999"), (clients[1].ClientId, clients[1].FirstName, clients[1].LastName, clients[1].Phone, clients[1].CellPhone, clients[1].SpouseCell));
        // The sync lets go of both files, also when it fails midway.
        File.Open(Path.Combine(folder, "Client.V2$"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        // A FileShare.None open succeeds only while no other handle is open on the file, including
        // one left open in this process.
        File.Open(Path.Combine(folder, "Phrase.V2$"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        File.Delete(Path.Combine(folder, "Phrase.V2$"));
        // The second open of the client file proves that the handle this failed run took on it was
        // closed anyway.
        Assert.Throws<FileNotFoundException>(() => Sync(folder, new ListLogger()).RunSync());
        File.Open(Path.Combine(folder, "Client.V2$"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public void SyncWithoutPathLogsAndGivesNoClients()
    {
        var logger = new ListLogger();
        Assert.Empty(Sync("", logger).RunSync());
        // Exactly one message is expected, in the text ListLogger gets from the formatter.
        Assert.Equal(new[] { "No path found" }, logger.Messages);
    }

    [Fact]
    public void FetchesFindNoProgramHere()
    {
        var fetch = BackEnd.Program.Create<IClientFetch>(Assembly.Load("AVIMark"));
        fetch.Setup(new FetchClientSettings());
        // Both the known-ID and the unknown-caller fetch expect CrmNotRunning where the practice
        // program is not running.
        Assert.Equal(CRMOpeningResult.CrmNotRunning, fetch.FetchClient(new PhoneClient { ClientId = "3" }));
        Assert.Equal(CRMOpeningResult.CrmNotRunning, fetch.FetchUnknownClient(new IncomingCallMQTT()));
    }
}

/// <summary>Keeps what is logged, for the tests to read.</summary>
class ListLogger : ILogger
{
    public List<string> Messages { get; } = new List<string>();
    /// <summary>
    /// Scopes are ignored and IsEnabled is true, so every level lands in Messages as its formatted
    /// text.
    /// </summary>
    public IDisposable BeginScope<TState>(TState state) => null;
    public bool IsEnabled(LogLevel logLevel) => true;
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Messages.Add(formatter(state, exception));
}
