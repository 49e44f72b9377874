using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WhatsAppClientApp.Classes.Core;
using WhatsAppClientApp.Classes.Helpers;
using Xunit;

public class WhatsAppDesktopAutomationTests : IDisposable
{
    private readonly string _messages = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jsonl");
    private readonly System.Threading.Timer _closer;
    private readonly WhatsAppDesktopAutomation _automation = new WhatsAppDesktopAutomation("http://127.0.0.1:4723/", false);

    public WhatsAppDesktopAutomationTests()
    {
        Environment.SetEnvironmentVariable("APPIUM_BINARY_PATH", Path.Combine(StandIn.Root, "stubs", "appium", "main.js"));
        Environment.SetEnvironmentVariable("WHATSAPP_DESKTOP_MESSAGES", _messages);
        // Closes the MessageBox that the code shows after a start.
        _closer = new System.Threading.Timer(_ =>
        {
            // The timer runs on a pool thread, so each box is closed on its own UI thread through
            // BeginInvoke; boxes are matched by type name.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                box.BeginInvoke(new Action(box.Close));
        }, null, 500, 500);
    }

    public void Dispose()
    {
        _automation.StopAutomation();
        // As the main window does on closing, so that no balloon tip of the sends outlives the test.
        NotificationHelper.DisposeNotifyIcon();
        _closer.Dispose();
        File.Delete(_messages);
    }

    [Fact]
    public async Task StartSendAndStop()
    {
        // Counts Appium processes that already exist, so the later checks compare against that
        // baseline.
        int others = AppiumProcesses().Length;
        await _automation.StartAutomation(null, false);
        Assert.Equal(AutomationState.Running, _automation.CurrentState);
        Assert.Equal(others + 1, AppiumProcesses().Length);
        // A batch of sends goes on with nobody at the screen.
        _closer.Change(Timeout.Infinite, Timeout.Infinite);

        Assert.True(await Unattended(_automation.SendWhatsAppMessage("201000000020", "Entry 5 posted")));
        Assert.Equal("{\"phone\":\"201000000020\",\"text\":\"Entry 5 posted\"}", File.ReadAllText(_messages).Trim());

        // An unknown contact gives false and writes nothing.
        Assert.False(await Unattended(_automation.SendWhatsAppMessage("nobody", "Entry 6 posted")));
        Assert.DoesNotContain("Entry 6", File.ReadAllText(_messages));

        // 20100000002 lists the chat of 201000000020 too: neither is guessed.
        Assert.False(await Unattended(_automation.SendWhatsAppMessage("20100000002", "Entry 7 posted")));
        Assert.DoesNotContain("Entry 7", File.ReadAllText(_messages));

        _automation.StopAutomation();
        Assert.Equal(AutomationState.Stopped, _automation.CurrentState);
        Assert.Equal(others, AppiumProcesses().Length);
    }

    private static async Task<bool> Unattended(Task<bool> send)
    {
        // Fails the test if the send has not finished within 60 seconds, instead of waiting on it
        // indefinitely.
        Assert.Same(send, await Task.WhenAny(send, Task.Delay(60000)));
        return await send;
    }

    private static string[] AppiumProcesses()
    {
        // Waits half a second for processes to start or exit, then searches the /proc command
        // lines, so this works only on Linux. Entries that cannot be read, such as those of
        // processes that just exited, count as empty.
        Thread.Sleep(500);
        return Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0]))
            .Select(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; } })
            .Where(c => c.Contains("stubs/appium/main.js")).ToArray();
    }
}
