/*
 * Tests how SqlDbConnector queues ERP documents as MAPostOutBox rows, reads them back and updates
 * them. Every test uses the one database shared by the Database collection. Each constructor marks
 * the existing rows as sent, so GetPendingMessages returns only the rows that test inserted. The
 * tests cover which type codes are queued and in what order, the phone and text of a message,
 * marking a message sent, and the try counter that gives up at 3000. They also cover the install
 * script, which runs once per process; NextStart mimics a new process by resetting the connector's
 * private static flag.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using WhatsAppClientApp.Classes.Data;
using Xunit;

[Collection("Database")]
public class SqlDbConnectorTests
{
    private readonly Database _db;

    public SqlDbConnectorTests(Database db)
    {
        _db = db;
        _db.ClearOutbox();
    }

    [Fact]
    public async Task ListedDocumentsAreQueuedInSeqOrder()
    {
        // tests/App.config: BillTypeCodes 1,2; PosTypeCodes 5; EntryTypeCodes 7.
        var bill = _db.Insert("Bills", 2, "B-" + Guid.NewGuid(), "201000000001");
        _db.Insert("Entries", 9, "E-" + Guid.NewGuid(), "201000000002");
        var pos = _db.Insert("PosBills", 5, "P-" + Guid.NewGuid(), "201000000003");
        _db.Insert("Bills", 3, "B-" + Guid.NewGuid(), "201000000004");
        var entry = _db.Insert("Entries", 7, "E-" + Guid.NewGuid(), "201000000005");

        var pending = await _db.Connector.GetPendingMessages();
        // Of five documents, only those whose type codes are listed in the config get queued;
        // Entries type 9 and Bills type 3 are left out. ObjectType is 1 for a bill, 2 for a POS
        // bill and 3 for an entry.
        Assert.Equal(new[] { (bill, 1), (pos, 2), (entry, 3) }, pending.Select(m => (m.Object_ID, m.ObjectType)));
        Assert.True(pending[0].Seq < pending[1].Seq && pending[1].Seq < pending[2].Seq);
        // The argument caps how many pending rows come back: three are queued but only two are
        // returned.
        Assert.Equal(2, (await _db.Connector.GetPendingMessages(2)).Count);
    }

    [Fact]
    public async Task MessageInfoGivesPhoneAndText()
    {
        string number = "P-" + Guid.NewGuid();
        _db.Insert("PosBills", 5, number, "201000000006");
        var message = (await _db.Connector.GetPendingMessages()).Single();

        var info = await _db.Connector.GetMessageInfoById(message.ID.ToString());
        Assert.Equal("201000000006", info["PhoneNumber"]);
        Assert.Contains(number, (string)info["MessageText"]);
    }

    [Fact]
    public async Task SentMessageLeavesThePendingList()
    {
        _db.Insert("Bills", 1, "B-" + Guid.NewGuid(), "201000000007");
        var message = (await _db.Connector.GetPendingMessages()).Single();

        Assert.True(await _db.Connector.SetMessageAsSent(message.ID.ToString()));
        Assert.Empty(await _db.Connector.GetPendingMessages());
        // An ID with no row gives false, not an exception, for both updates.
        Assert.False(await _db.Connector.SetMessageAsSent(Guid.NewGuid().ToString()));
        Assert.False(await _db.Connector.IncrementMessageTryCount(Guid.NewGuid().ToString()));
    }

    [Fact]
    public async Task ThreeThousandthTrySkipsTheMessage()
    {
        _db.Insert("Bills", 1, "B-" + Guid.NewGuid(), "201000000008");
        string id = (await _db.Connector.GetPendingMessages()).Single().ID.ToString();
        // Starting from 2998, the first increment reaches 2999 and the row is still pending. The
        // second increment reaches 3000, which marks the row Skipped and takes it off the pending
        // list.
        _db.Sql("UPDATE MAPostOutBox SET TryNo = 2998 WHERE ID = @p0", id);

        Assert.True(await _db.Connector.IncrementMessageTryCount(id));
        Assert.Equal(2999, (await _db.Connector.GetPendingMessages()).Single().TryNo);
        Assert.True(await _db.Connector.IncrementMessageTryCount(id));
        Assert.Empty(await _db.Connector.GetPendingMessages());
        Assert.Equal(true, _db.Sql("SELECT Skipped FROM MAPostOutBox WHERE ID = @p0", id));
    }

    [Fact]
    public async Task InstallRunsAgainOnTheNextStartAndKeepsRows()
    {
        _db.Insert("Entries", 7, "E-" + Guid.NewGuid(), "201000000009");
        NextStart();

        // Install waits for the script's success line in the log. With the flag cleared the script
        // runs again, and the queued row survives it.
        _db.Install();
        Assert.Single(await _db.Connector.GetPendingMessages());
    }

    [Fact]
    public async Task AQueryOnANewDatabaseWaitsForTheInstall()
    {
        using (var fresh = new Database(install: false))
        {
            NextStart();
            // The new server has none of the program's tables yet. The query must run the install
            // first and return an empty list rather than fail.
            Assert.Empty(await new SqlDbConnector(fresh.ConnectionString).GetPendingMessages());
        }
    }

    private static void NextStart()
    {
        // Clears the private static flag that records the install as done, leaving it false as at
        // a fresh process start.
        typeof(SqlDbConnector).GetField("_isDatabaseInitialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }
}
