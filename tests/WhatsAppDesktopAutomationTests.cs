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
        // Closes the MessageBoxes that the code shows after a start and after each send.
        _closer = new System.Threading.Timer(_ =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                box.BeginInvoke(new Action(box.Close));
        }, null, 500, 500);
    }

    public void Dispose()
    {
        _automation.StopAutomation();
        _closer.Dispose();
        File.Delete(_messages);
    }

    [Fact]
    public async Task StartSendAndStop()
    {
        int others = AppiumProcesses().Length;
        await _automation.StartAutomation(null, false);
        Assert.Equal(AutomationState.Running, _automation.CurrentState);
        Assert.Equal(others + 1, AppiumProcesses().Length);

        Assert.True(await _automation.SendWhatsAppMessage("201000000020", "Entry 5 posted"));
        Assert.Equal("{\"phone\":\"201000000020\",\"text\":\"Entry 5 posted\"}", File.ReadAllText(_messages).Trim());

        Assert.False(await _automation.SendWhatsAppMessage("nobody", "Entry 6 posted"));
        Assert.DoesNotContain("Entry 6", File.ReadAllText(_messages));

        _automation.StopAutomation();
        Assert.Equal(AutomationState.Stopped, _automation.CurrentState);
        Assert.Equal(others, AppiumProcesses().Length);
    }

    private static string[] AppiumProcesses()
    {
        Thread.Sleep(500);
        return Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0]))
            .Select(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")); } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; } })
            .Where(c => c.Contains("stubs/appium/main.js")).ToArray();
    }
}
