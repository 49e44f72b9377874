/*
 * Drives WhatsAppAutomation, the Chrome-based sender, against the WhatsApp Web page from stubs/.
 * WhatsAppWeb starts that page on the port of the WhatsAppWebUrl setting and shares it across all
 * tests of a class. The page shows a QR code until its /scan endpoint is called, and it lists
 * delivered messages at /messages. Each test gets its own temporary Chrome profile, which Dispose
 * deletes after disposing the automation. A test answers the login prompt only through the
 * QrCodeRequest event, by setting e.Result. The tests cover login and session reuse, confirmed
 * sending, cancelling the QR prompt, logout and sending before start.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using WhatsAppClientApp.Classes.Core;
using WhatsAppClientApp.Classes.Helpers;
using Xunit;

/// <summary>The WhatsApp Web stand-in on the port of the tests' WhatsAppWebUrl setting.</summary>
public sealed class WhatsAppWeb : IDisposable
{
    /// <summary>
    /// The same port goes to the script and to StandIn, so the wait for a connection checks the
    /// very port the automation browses to.
    /// </summary>
    private readonly StandIn _server = new StandIn("node", "{1}/stubs/whatsapp-web/server.js " + new Uri(SettingsManager.WhatsAppWebUrl).Port, new Uri(SettingsManager.WhatsAppWebUrl).Port);

    /// <summary>The phone scanning the QR code that the page shows.</summary>
    public void Scan() => new WebClient().DownloadString(SettingsManager.WhatsAppWebUrl + "/scan");

    /// <summary>
    /// UTF8 is set so that non-ASCII text in the JSON list is decoded correctly.
    /// </summary>
    public string Messages() => new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(SettingsManager.WhatsAppWebUrl + "/messages");

    /// <summary>Starts headless on the profile, scanning and confirming the QR code if one is asked for.</summary>
    public async Task Start(WhatsAppAutomation automation, string profile)
    {
        // Answers OK only after scanning, so the page has moved past the QR code when the
        // automation goes on.
        EventHandler<QrCodeRequestEventArgs> scan = (s, e) => { Scan(); e.Result = DialogResult.OK; };
        automation.QrCodeRequest += scan;
        await automation.StartAutomation(profile, true);
        // Removing the handler lets a later QR request in the same test reach only the handler
        // that test adds itself.
        automation.QrCodeRequest -= scan;
    }

    public void Dispose() => _server.Dispose();
}

public class WhatsAppAutomationTests : IClassFixture<WhatsAppWeb>, IDisposable
{
    private readonly WhatsAppWeb _web;
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "profile-" + Guid.NewGuid());
    private readonly WhatsAppAutomation _automation = new WhatsAppAutomation();

    public WhatsAppAutomationTests(WhatsAppWeb web) => _web = web;

    public void Dispose()
    {
        _automation.Dispose();
        if (Directory.Exists(_profile)) Directory.Delete(_profile, true);
    }

    [Fact]
    public async Task LoginShowsTheQrCodeUntilScannedAndTheSessionStays()
    {
        // An assertion inside the handler would open the code's retry MessageBox, so the requests are noted.
        var requests = new List<bool>();
        _automation.QrCodeRequest += (s, e) =>
        {
            // Records, for each request, whether the automation was in AwaitingQrCode and the
            // event carried an image of nonzero width.
            requests.Add(_automation.CurrentState == AutomationState.AwaitingQrCode && e.QrImage.Width > 0);
            // The first request answers Retry without scanning, so a second request must follow;
            // that one scans and answers OK.
            if (requests.Count == 1) { e.Result = DialogResult.Retry; return; }
            _web.Scan();
            e.Result = DialogResult.OK;
        };
        await _automation.StartAutomation(_profile, true);
        Assert.Equal(AutomationState.Running, _automation.CurrentState);
        Assert.Equal(new[] { true, true }, requests);

        _automation.StopAutomation();
        Assert.Equal(AutomationState.Stopped, _automation.CurrentState);
        // Stopping must also end the chromedriver process.
        Assert.Empty(Process.GetProcessesByName("chromedriver"));

        // A restart on the same profile must reuse the session without a new QR request, so the
        // count stays at two.
        await _automation.StartAutomation(_profile, true);
        Assert.Equal(AutomationState.Running, _automation.CurrentState);
        Assert.Equal(2, requests.Count);
    }

    [Fact]
    public async Task SendIsConfirmedByItsTokenAndABadNumberGivesFalse()
    {
        await _web.Start(_automation, _profile);
        Assert.True(await _automation.SendWhatsAppMessage("201000000010", "Invoice 77 is ready"));
        // The sent text gains a line holding a fourteen-digit token between ## marks, and the page
        // must have received exactly that text.
        Assert.Matches(@"\{""phone"":""201000000010"",""text"":""Invoice 77 is ready \\n##\d{14}##""\}", _web.Messages());

        // A number the page rejects gives false, and nothing reaches the message list.
        Assert.False(await _automation.SendWhatsAppMessage("not-a-number", "Invoice 78"));
        Assert.DoesNotContain("Invoice 78", _web.Messages());

        // With send button XPaths that find nothing, the message stays in the compose box unsent.
        var settings = AppSettings();
        // Both lookups are pointed at a button that does not exist, so neither the primary nor the
        // fallback XPath finds it.
        settings.Add("SendButtonXPathPrimary", "//button[@aria-label='Nothing']");
        settings.Add("SendButtonXPathFallback", "//button[@aria-label='Nothing']");
        try
        {
            Assert.False(await _automation.SendWhatsAppMessage("201000000011", "Invoice 79"));
        }
        finally
        {
            // Removed in finally, because these in-memory settings stay in effect for every later
            // test in the process.
            settings.Remove("SendButtonXPathPrimary");
            settings.Remove("SendButtonXPathFallback");
        }
        Assert.DoesNotContain("Invoice 79", _web.Messages());
    }

    /// <summary>The appSettings that ConfigurationManager serves, as Mono keeps them in memory.</summary>
    private static KeyValueConfigurationCollection AppSettings()
    {
        // Reaches the configuration system's private field and property by reflection; these names
        // are the ones that Mono's implementation uses.
        object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var configuration = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
        return configuration.AppSettings.Settings;
    }

    [Fact]
    public async Task CancelOnTheQrCodeEndsStopped()
    {
        // Cancel must end the start in Stopped and leave no chromedriver running.
        _automation.QrCodeRequest += (s, e) => e.Result = DialogResult.Cancel;
        await _automation.StartAutomation(_profile, true);
        Assert.Equal(AutomationState.Stopped, _automation.CurrentState);
        Assert.Empty(Process.GetProcessesByName("chromedriver"));
    }

    [Fact]
    public async Task LogoutDeletesTheProfileAndTheNextStartAsksForTheQrCode()
    {
        await _web.Start(_automation, _profile);
        // Logout must stop the browser and delete the profile directory.
        _automation.Logout();
        Assert.Equal(AutomationState.Stopped, _automation.CurrentState);
        Assert.False(Directory.Exists(_profile));

        bool asked = false;
        // With the profile gone, there is no session, so the next start must raise QrCodeRequest;
        // Cancel then ends that start.
        _automation.QrCodeRequest += (s, e) => { asked = true; e.Result = DialogResult.Cancel; };
        await _automation.StartAutomation(_profile, true);
        Assert.True(asked);
    }

    [Fact]
    public async Task SendBeforeStartThrows()
    {
        // A new instance that was never started refuses to send with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new WhatsAppAutomation().SendWhatsAppMessage("201000000010", "Hello"));
    }
}
