/*
 * Runs one pass of MainForm.SendOutbox against the shared database and the WhatsApp Web page from
 * stubs/, through a logged-in headless browser on a throwaway profile. The constructor marks
 * earlier rows as sent, so the pass sees only this test's two documents. Dispose closes the
 * browser before it deletes the profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WhatsAppClientApp;
using WhatsAppClientApp.Classes.Core;
using Xunit;

[Collection("Database")]
public class OutboxTests : IClassFixture<WhatsAppWeb>, IDisposable
{
    private readonly Database _db;
    private readonly WhatsAppWeb _web;
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "profile-" + Guid.NewGuid());
    private readonly WhatsAppAutomation _automation = new WhatsAppAutomation();

    public OutboxTests(Database db, WhatsAppWeb web)
    {
        _db = db;
        _web = web;
        _db.ClearOutbox();
    }

    public void Dispose()
    {
        _automation.Dispose();
        if (Directory.Exists(_profile)) Directory.Delete(_profile, true);
    }

    [Fact]
    public async Task OutboxPassSendsQueuedDocumentsAndCountsRefusedOnes()
    {
        string number = "B-" + Guid.NewGuid();
        var sent = _db.Insert("Bills", 1, number, "201000000030");
        // The page refuses the phone 12ab, so after one failed attempt this row must still be
        // pending, with TryNo 1.
        var refused = _db.Insert("Entries", 7, "E-" + Guid.NewGuid(), "12ab");
        await _web.Start(_automation, _profile);

        await MainForm.SendOutbox(_db.Connector, _automation);

        // The sent text starts with the document number and amount 25, the amount that
        // Database.Insert always writes.
        Assert.Contains($"{{\"phone\":\"201000000030\",\"text\":\"Bill {number}, amount 25", _web.Messages());
        Assert.Equal(true, _db.Sql("SELECT IsSent FROM MAPostOutBox WHERE Object_ID = @p0", sent.ToString()));
        var pending = (await _db.Connector.GetPendingMessages()).Single();
        Assert.Equal((refused, 1), (pending.Object_ID, pending.TryNo));
    }
}
